using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Dordatra.Engine;

/// <summary>
/// One thing the reconnect watch has to say.
/// </summary>
public sealed record ReconEvent(
    string T, string Host = "", int N = 0, int Of = 0,
    string Kind = "", string Error = "", string Why = "",
    int Hosts = 0, bool Fatal = false
)
{
    /// What the watch left alone, in the order the script sent it.
    public IReadOnlyList<string> LeftAlone { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Runs Watch-HostReconnect.ps1 in a PowerShell without a window and turns each @@RECON line it
/// writes into a <see cref="ReconEvent"/> on <see cref="Events"/>. This owns the process it runs in.
/// </summary>
public sealed class ReconnectWatch
{
    /// <summary>
    /// Filled from the output-reading thread and the Exited thread; whoever shows the events drains
    /// it.
    /// </summary>
    public ConcurrentQueue<ReconEvent> Events { get; } = new();

    Process? process;
    /// <summary>
    /// Set by Stop on the caller's thread and read on the Exited thread, so a deliberate stop does
    /// not also report "ended".
    /// </summary>
    volatile bool stopped;

    public static string ScriptPath()
    {
        // BaseDirectory is the .exe's folder; in a dev run that is bin/.../, not the repo root the
        // other scripts are usually next to - so reach a level up too.
        foreach (var rel in new[] { @"tools\Watch-HostReconnect.ps1", @"..\..\tools\Watch-HostReconnect.ps1" })
        {
            var p = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rel));
            if (File.Exists(p)) return p;
        }
        // If neither path exists, this returns the first one anyway, so Start's existence check
        // names that path in its message.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tools", "Watch-HostReconnect.ps1"));
    }

    public string? Start(
        string engine, string server, string cluster, IReadOnlyList<string> hosts,
        string vcUser, string vcBlob, string rootUser, string rootBlob,
        string testCredential, string fake, string timing = "")
    {
        var script = ScriptPath();
        if (!File.Exists(script)) return "the reconnect script is missing: " + script;

        var psi = new ProcessStartInfo
        {
            FileName = engine,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // An empty root user goes in as "root".
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
                                  "-Server", server, "-Cluster", cluster, "-User", vcUser, "-RootUser", rootUser.Length > 0 ? rootUser : "root", "-ParentId", Environment.ProcessId.ToString() })
            psi.ArgumentList.Add(a);
        if (hosts.Count > 0) { psi.ArgumentList.Add("-Hosts"); psi.ArgumentList.Add(string.Join(",", hosts)); }
        if (testCredential.Length > 0) { psi.ArgumentList.Add("-CredentialFile"); psi.ArgumentList.Add(testCredential); }
        if (fake.Length > 0) { psi.ArgumentList.Add("-Fake"); psi.ArgumentList.Add(fake); }

        // How long each of the waits is, in "poll,gap,stale", plain seconds; anything else is
        // left out.
        var tp = timing.Split(',');
        // "30,5,120" adds all three pairs. "30,5", "30,x,120" or an empty string adds none, and
        // the script's own waits apply.
        if (tp.Length == 3 && int.TryParse(tp[0], out _) && int.TryParse(tp[1], out _) && int.TryParse(tp[2], out _))
            foreach (var a in new[] { "-PollSeconds", tp[0], "-GapSeconds", tp[1], "-StaleSeconds", tp[2] })
                psi.ArgumentList.Add(a);

        ScriptRun.CleanModulePath(psi, engine);
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

        p.OutputDataReceived += (_, e) =>
        {
            // A line that is not a @@RECON line is PowerShell having a say of its own; the process
            // runs headless, there is nowhere to put it.
            var l = e.Data;
            // e.Data is null once the stream ends. [8..] drops the eight characters "@@RECON "
            // with the space included.
            if (l is not null && l.StartsWith("@@RECON ", StringComparison.Ordinal)) Read(l[8..]);
        };
        // Standard error is still read and thrown away, so the script never blocks on a full error
        // pipe.
        p.ErrorDataReceived += (_, _) => { };
        // Raised on the process's own event thread (EnableRaisingEvents).
        p.Exited += (_, _) =>
        {
            // WaitForExit with no timeout also waits for the redirected output handlers to finish,
            // so "ended" lands after the last @@RECON event.
            try { p.WaitForExit(); } catch (Exception) { }
            if (!stopped) Events.Enqueue(new ReconEvent("ended"));
        };

        // A watch started again after a Stop reports its own end.
        stopped = false;
        try { p.Start(); }
        catch (Exception ex)
        {
            p.Dispose();
            return "could not start PowerShell: " + ex.Message;
        }
        // Set only after a successful start; a Stop before this point has nothing to kill.
        process = p;

        // The sign-ins over the pipe, and nothing on the command line - both the vCenter one and the
        // root one.
        try
        {
            p.StandardInput.WriteLine(vcBlob);
            p.StandardInput.WriteLine(rootBlob);
            // Closing the pipe gives the script end-of-input after the two lines.
            p.StandardInput.Close();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
        catch (Exception ex) { Stop(); return "could not hand the sign-ins to the reconnect watch: " + ex.Message; }
        return null;
    }

    void Read(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.ToString() : "";
            // A missing or non-integer field comes out as 0.
            static int I(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : 0;
            var left = new List<string>();
            // A string, if there is exactly one; ConvertTo-Json does not make a one-element list
            // of one.
            if (r.TryGetProperty("leftAlone", out var la))
                switch (la.ValueKind)
                {
                    case JsonValueKind.Array: foreach (var e in la.EnumerateArray()) left.Add(e.ToString()); break;
                    case JsonValueKind.String: left.Add(la.GetString() ?? ""); break;
                }
            Events.Enqueue(new ReconEvent(
                T: S(r, "t"),
                Host: S(r, "host"),
                N: I(r, "n"),
                Of: I(r, "of"),
                Kind: S(r, "kind"),
                Error: S(r, "error"),
                Why: S(r, "why"),
                Hosts: I(r, "hosts"),
                Fatal: r.TryGetProperty("fatal", out var f) && f.ValueKind == JsonValueKind.True
            ) { LeftAlone = left });
        }
        catch (Exception) { /* a line that does not parse is dropped */ }
    }

    public void Stop()
    {
        // Set before the kill, because killing raises Exited.
        stopped = true;
        var p = process;
        // Cleared before the kill, so a second Stop returns at once.
        process = null;
        if (p is null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (Exception) { }
        try { p.Dispose(); } catch (Exception) { }
    }
}
