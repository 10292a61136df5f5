/*
 * Runs a PowerShell lookup script as a child process for one question and turns its answer into a
 * LookupResult. Run locates the script through ScriptPath, builds the argument list, sends the
 * sign-in over standard input, then scans standard output for the last line marked @@LOOKUP and
 * parses its JSON into rows and notes. Failures such as a missing script, a failed start, no
 * marked line, a false "ok", cancellation or an exception come back as LookupResult.Fail values.
 * Str and Num read fields leniently, giving "" or 0 when a field is absent.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Dordatra.Engine;

// One question to a server, through tools/Get-Lookup.ps1: the rows it comes back with, and any notes.

/// <summary>What the question came back with.</summary>
public sealed record LookupResult(
    bool Ok,
    List<LookupRow> Rows,
    List<string> Notes,
    string Error,
    bool CertProblem)
{
    /// <summary>
    /// A failed result still carries empty, non-null Rows and Notes lists; cert marks the
    /// certificate flag that Run reads from the answer's "cert" field.
    /// </summary>
    public static LookupResult Fail(string error, bool cert = false)
        => new(false, new List<LookupRow>(), new List<string>(), error, cert);
}

public static class Lookup
{
    /// <summary>
    /// Looks next to the executable first, then two folders up.
    /// </summary>
    public static string ScriptPath()
    {
        foreach (var rel in new[] { @"tools\Get-Lookup.ps1", @"..\..\tools\Get-Lookup.ps1" })
        {
            var p = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rel));
            if (File.Exists(p)) return p;
        }
        // When neither candidate exists, the first path is returned anyway, so Run's File.Exists
        // check fails with a message naming it.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tools", "Get-Lookup.ps1"));
    }

    /// <summary>
    /// One question, one process. <paramref name="onlyCluster"/> narrows the question to one
    /// cluster; <paramref name="onlyDatacenter"/> is passed on only together with it.
    /// </summary>
    public static async Task<LookupResult> Run(
        string engine, string kind, string servers, SignIn? signIn, bool ignoreCertificate,
        string testModules, string testCredential, CancellationToken cancel, string onlyCluster = "", string onlyDatacenter = "")
    {
        var script = ScriptPath();
        if (!File.Exists(script)) return LookupResult.Fail("The lookup script is missing: " + script);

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
        // Each value is added through ArgumentList, so it is quoted on its own; -User gets "" when
        // there is no sign-in.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                                  "-File", script, "-Kind", kind, "-Server", servers, "-User", signIn?.User ?? "" })
            psi.ArgumentList.Add(a);
        if (ignoreCertificate) psi.ArgumentList.Add("-IgnoreCertificate");
        if (onlyCluster.Length > 0) { psi.ArgumentList.Add("-OnlyCluster"); psi.ArgumentList.Add(onlyCluster); }
        // -OnlyDatacenter goes along only with -OnlyCluster.
        if (onlyCluster.Length > 0 && onlyDatacenter.Length > 0)
        { psi.ArgumentList.Add("-OnlyDatacenter"); psi.ArgumentList.Add(onlyDatacenter); }
        if (testModules.Length > 0) { psi.ArgumentList.Add("-ModulePath"); psi.ArgumentList.Add(testModules); }
        if (testCredential.Length > 0) { psi.ArgumentList.Add("-CredentialFile"); psi.ArgumentList.Add(testCredential); }
        ScriptRun.CleanModulePath(psi, engine);

        using var process = new Process { StartInfo = psi };
        try { process.Start(); }
        catch (Exception ex) { return LookupResult.Fail("Could not start PowerShell: " + ex.Message); }

        try
        {
            try
            {
                // The sign-in goes in over the pipe, one line, not on the command line.
                await process.StandardInput.WriteLineAsync(signIn?.Blob ?? "").ConfigureAwait(false);
                // Closing the pipe marks the end of input, so a script reading more lines does not
                // wait forever.
                process.StandardInput.Close();
            }
            catch (IOException) { /* the script already bailed without asking */ }

            // Standard error is drained at the same time as standard output, so neither pipe can
            // fill up and stall the script; it is only awaited when no answer arrived.
            var errTask = process.StandardError.ReadToEndAsync(cancel);
            string? found = null;
            string? line;
            // A later @@LOOKUP line overwrites an earlier one, so the last one wins; the 9 skips
            // "@@LOOKUP " itself.
            while ((line = await process.StandardOutput.ReadLineAsync(cancel).ConfigureAwait(false)) is not null)
                if (line.StartsWith("@@LOOKUP ", StringComparison.Ordinal)) found = line[9..];
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);

            if (found is null)
            {
                var err = (await errTask.ConfigureAwait(false)).Trim();
                // Keeps at most three non-empty trimmed lines, joined by spaces: "a\n\n b \nc\nd"
                // becomes "a b c".
                return LookupResult.Fail(err.Length > 0 ? FirstLines(err) : "The lookup gave no answer.");
            }

            using var doc = JsonDocument.Parse(found);
            var r = doc.RootElement;
            // Anything but "ok": true counts as a failure, with the message taken from "error".
            if (!r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return LookupResult.Fail(Str(r, "error"),
                    r.TryGetProperty("cert", out var c) && c.ValueKind == JsonValueKind.True);

            var rows = new List<LookupRow>();
            // A missing or non-array "rows" leaves the list empty but the result still succeeds.
            if (r.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
                foreach (var row in rowsEl.EnumerateArray())
                    rows.Add(new LookupRow(
                        Name: Str(row, "name"),
                        Detail: Str(row, "detail"),
                        Server: Str(row, "server"),
                        Datacenter: Str(row, "dc"),
                        Cluster: Str(row, "cluster"),
                        State: Str(row, "state"),
                        Image: Str(row, "image").Trim(),
                        RuleImage: Str(row, "rule").Trim(),
                        CpuTotal: Num(row, "cpuTotal"),
                        CpuUsed: Num(row, "cpuUsed"),
                        MemTotal: Num(row, "memTotal"),
                        MemUsed: Num(row, "memUsed")));

            var notes = new List<string>();
            // Notes may arrive as an array or as a single string; any other kind is ignored.
            if (r.TryGetProperty("notes", out var n))
                switch (n.ValueKind)
                {
                    case JsonValueKind.Array: foreach (var e in n.EnumerateArray()) notes.Add(e.ToString()); break;
                    case JsonValueKind.String: notes.Add(n.GetString() ?? ""); break;
                }
            return new LookupResult(true, rows, notes, "", false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills the whole process tree; a Kill that fails because the process just
            // exited is ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception) { }
            return LookupResult.Fail("Cancelled.");
        }
        catch (Exception ex)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception) { }
            return LookupResult.Fail("The lookup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// ToString lets a number or other non-string value read as text; a non-object element gives
    /// "".
    /// </summary>
    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ToString() : "";

    /// <summary>
    /// Missing, non-numeric or non-double values all read as 0.
    /// </summary>
    static double Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;

    static string FirstLines(string s) => string.Join(" ", s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(3));
}
