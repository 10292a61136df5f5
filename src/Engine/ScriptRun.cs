using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dordatra.Engine;

/// <summary>
/// One PowerShell script, run under the script host in a hidden console. The host reports
/// events as JSON lines over a named pipe; answers go back over a second pipe
/// (<see cref="Reply"/>) or as keystrokes typed into the hidden console (<see cref="ConsoleInput"/>).
/// </summary>
public sealed class ScriptRun
{
    private readonly Process process = new();
    private int finished;

    /// <summary>Our end of the pipe back down to the script host (answers to <c>In</c> probes).</summary>
    private readonly object replyLock = new();
    private NamedPipeServerStream? replyServer;
    private StreamWriter? replyWriter;

    public ScriptRun(string scriptPath, string engine)
    {
        ScriptPath = scriptPath;
        Engine = engine;
    }

    public bool Finished => Volatile.Read(ref finished) != 0;

    /// <summary>The host process's pid — addressed by console injection and by the
    /// console window toggle.</summary>
    public int ProcessId { get; private set; }

    /// <summary>Whether the function's console window is currently on screen.</summary>
    public bool ConsoleShown { get; private set; }

    /// <summary>
    /// Events from the script host, in order. The pipe reader fills it; the UI drains it.
    /// </summary>
    public ConcurrentQueue<EngineEvent> Events { get; } = new();

    /// <summary>The script's exit code once <see cref="Finished"/>; -1 before that.</summary>
    public int ExitCode { get; private set; } = -1;

    public string ScriptPath { get; }
    public string Engine { get; }

    /// <summary>Path of Windows PowerShell 5.1.</summary>
    public static string WindowsPowerShell =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>The installed PowerShell 7 (stable, else preview) under Program Files, or null.</summary>
    public static string? Pwsh()
    {
        foreach (string c in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7-preview", "pwsh.exe"),
        })
            if (File.Exists(c)) return c;
        return null;
    }

    public static string HostScript()
    {
        string? fromEnv = Environment.GetEnvironmentVariable("DORDATRA_HOST");
        // The environment override wins without any check that the file exists.
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;
        // Beside the binary, else the development layouts further up the tree.
        foreach (string rel in new[]
        {
            @"engine\ScriptHost.ps1",
            @"..\engine\ScriptHost.ps1",
            @"..\..\engine\ScriptHost.ps1",
            @"..\..\..\..\..\engine\ScriptHost.ps1",
        })
        {
            string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rel));
            if (File.Exists(path)) return path;
        }
        // When no candidate exists, this path is returned anyway and the launch fails there.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "engine", "ScriptHost.ps1"));
    }

    /// <summary>
    /// Send one answer line to the script host's waiting <c>In</c> probe over the reply pipe.
    /// Waits up to five seconds for the host to connect; drops the answer if it never does.
    /// </summary>
    public void Reply(string json)
    {
        lock (replyLock)
        {
            try
            {
                if (replyServer is null) return;                 // already finished/killed
                // 50 polls of 100 ms give the five-second wait.
                for (int i = 0; i < 50 && !replyServer.IsConnected; i++)
                    Thread.Sleep(100);
                if (!replyServer.IsConnected) return;            // host gone — drop it, don't throw
                // The writer is created once and reused. AutoFlush pushes each answer to the host
                // as it is written, and the BOM-less encoding keeps a byte-order mark off the
                // front of the first answer.
                replyWriter ??= new StreamWriter(replyServer, new UTF8Encoding(false)) { AutoFlush = true };
                replyWriter.WriteLine(json);
            }
            catch (IOException) { }                              // pipe broke mid-write
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Launch the script under the host with the shared pipe wiring. <paramref name="probesJson"/>
    /// holds the answers the host gives the script's probes.
    /// </summary>
    public void Start(string probesJson,
        IReadOnlyDictionary<string, string> scriptParams,
        string? testCredentialsJson = null,
        string? sharePattern = null)
    {
        var pipeName = "dordatra-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")[..8];
        var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        replyServer = new NamedPipeServerStream(pipeName + "-r", PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var info = new ProcessStartInfo
        {
            FileName = Engine,
            UseShellExecute = false,
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Hidden,      // keep the console out of sight
            WorkingDirectory =
                Path.GetDirectoryName(ScriptPath) ?? Environment.CurrentDirectory,
        };
        // The host owns the pipe and answers the script's probes from the base64'd JSON map.
        foreach (string arg in new[]
            { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", HostScript(),
              "-Pipe", pipeName, "-Script", ScriptPath,
              // base64 keeps the UTF-8 JSON intact on the command line.
              "-Probes", B64(probesJson) })
            info.ArgumentList.Add(arg);
        // Optional arguments are left out entirely when empty, so the host sees them as absent.
        if (scriptParams.Count > 0)
        {
            info.ArgumentList.Add("-ScriptParams");
            info.ArgumentList.Add(B64(JsonSerializer.Serialize(scriptParams)));
        }
        if (!string.IsNullOrEmpty(testCredentialsJson))
        {
            info.ArgumentList.Add("-TestCredentials");
            info.ArgumentList.Add(B64(testCredentialsJson));
        }
        // Second pipe: our end returns every answer to the script host's waiting probe.
        info.ArgumentList.Add("-ReplyPipe");
        info.ArgumentList.Add(pipeName + "-r");
        if (!string.IsNullOrEmpty(sharePattern))
        {
            info.ArgumentList.Add("-ShareCreds");
            info.ArgumentList.Add(B64(sharePattern));
        }

        // Start listening on the reply pipe before the host is launched.
        var rs = replyServer;
        // The reply pipe is already listening when the host starts, so its connect finds a server.
        // Reply polls IsConnected rather than awaiting this task.
        Task.Run(async () =>
        {
            try { await rs.WaitForConnectionAsync().ConfigureAwait(false); }
            catch (Exception) { }
        });

        CleanModulePath(info, Engine);
        process.StartInfo = info;
        try { process.Start(); }
        catch (Exception)
        {
            // No host will connect: both pipes are let go, which also ends the reply pipe's wait.
            server.Dispose();
            lock (replyLock) { replyServer?.Dispose(); replyServer = null; }
            throw;
        }
        // Captured once at start. Key injection and the console toggle always address this pid.
        ProcessId = process.Id;

        _ = Task.Run(async () =>
        {
            // The 60-second limit covers only the connection wait; reads after connecting have no
            // timeout.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)); // disposed when the task ends
            try
            {
                await server.WaitForConnectionAsync(connectCts.Token).ConfigureAwait(false);
                using var reader = new StreamReader(server, new UTF8Encoding(false));
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        // Clone is needed because the document and its elements are released when
                        // the using scope ends.
                        Events.Enqueue(new EngineEvent(doc.RootElement.Clone()));
                    }
                    catch (JsonException)
                    {
                        // A line that is not JSON is kept as a "note" event carrying the raw text;
                        // Serialize escapes any quotes in it.
                        Enqueue(JsonSerializer.Serialize(new { t = "note", x = line }));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Enqueue("""{"t":"err","x":"The script host did not start within a minute.","fatal":true}""");
            }
            catch (IOException) { }
            finally { server.Dispose(); }
        });

        _ = Task.Run(async () =>
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            // ExitCode stays -1 if the exit code cannot be read.
            try { ExitCode = process.ExitCode; } catch (InvalidOperationException) { }
            // Close our out-pipe so no later Reply writes to a host that is gone.
            lock (replyLock)
            {
                // This runs under replyLock so it cannot close the pipe while Reply is writing.
                // The nulls make every later Reply return at once.
                try { replyWriter?.Dispose(); replyServer?.Dispose(); } catch (Exception) { }
                replyWriter = null;
                replyServer = null;
            }
            // Finished is set only after this grace period, so readers that wait for Finished
            // still see events the pipe reader enqueues just after exit.
            await Task.Delay(500).ConfigureAwait(false);   // let the last pipe events land
            Volatile.Write(ref finished, 1);
        });
    }

    /// <summary>Drops PowerShell 7 module folders from PSModulePath unless the engine is pwsh.</summary>
    public static void CleanModulePath(ProcessStartInfo info, string engine)
    {
        // pwsh keeps its own module path; any other engine must not load PowerShell 7's modules.
        if (engine.EndsWith("pwsh.exe", StringComparison.OrdinalIgnoreCase)) return;
        // info.Environment starts as a copy of this process's environment. A missing variable
        // becomes an empty PSModulePath.
        string? inherited = info.Environment.TryGetValue("PSModulePath", out string? v) ? v : "";
        // This removes paths such as "C:\Program Files\PowerShell\7\Modules" and
        // "...\7-preview\Modules\" and keeps "C:\Windows\system32\WindowsPowerShell\v1.0\Modules".
        IEnumerable<string> clean = (inherited ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !Regex.IsMatch(p, @"\\PowerShell\\7[^\\]*\\Modules\\?$", RegexOptions.IgnoreCase));
        info.Environment["PSModulePath"] = string.Join(";", clean);
    }

    /// <summary>
    /// For example, "{}" encodes to "e30=".
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>Queue an event written as JSON (non-JSON pipe lines, host start timeout).</summary>
    private void Enqueue(string json)
    {
        using var doc = JsonDocument.Parse(json);
        Events.Enqueue(new EngineEvent(doc.RootElement.Clone()));
    }

    // ---- keystroke injection (see ConsoleInput) -----------------------------------

    /// <summary>The last keystroke typed that no typed line has replaced yet.
    /// <see cref="SettleKey"/> waits it out.</summary>
    public char? PendingKey { get; private set; }

    public DateTime PendingSince { get; private set; }

    /// <summary>Send one keystroke to the script's hidden console.</summary>
    public void Key(char key)
    {
        if (Finished) return;
        ConsoleInput.TypeKey(ProcessId, key);
        PendingKey = key;
        PendingSince = DateTime.Now;
    }

    /// <summary>The pending keystroke, once it has been sitting unread for <paramref name="after"/>;
    /// the unread input is then discarded. Null otherwise.</summary>
    public char? SettleKey(TimeSpan after)
    {
        // Before the wait has passed, the key stays pending and this call has no effect.
        if (PendingKey is not { } key || DateTime.Now - PendingSince < after || Finished) return null;
        // The key is cleared even when nothing is unread, because then the script has already read
        // it and there is nothing to report.
        PendingKey = null;
        if (ConsoleInput.Unread(ProcessId) > 0)
        {
            ConsoleInput.Discard(ProcessId);
            return key;
        }
        return null;
    }

    /// <summary>Drop the pending keystroke.</summary>
    public void ForgetKey() => PendingKey = null;

    /// <summary>Type a console line into the script's hidden console.</summary>
    public void Answer(string text)
    {
        if (Finished) return;
        ConsoleInput.TypeLine(ProcessId, text);
        PendingKey = null;                // a typed line is an answer, never a menu key
    }

    /// <summary>Show or hide the console window; returns the effective state.</summary>
    public bool ToggleConsole() => SetConsole(!ConsoleShown);

    /// <summary>
    /// Put the console window into a state; returns the effective state.
    /// </summary>
    public bool SetConsole(bool shown)
    {
        // When the state already matches, or the run is over, no window call is made.
        if (Finished || shown == ConsoleShown) return ConsoleShown;
        // ConsoleShown changes only when the window call succeeds. On failure the previous state
        // is returned.
        if (ConsoleInput.SetVisible(ProcessId, shown))
            ConsoleShown = shown;
        return ConsoleShown;
    }

    public void Kill()
    {
        try
        {
            // Kill(true) also ends child processes the script started. HasExited throws
            // InvalidOperationException when the process never started.
            if (!process.HasExited)
                process.Kill(true);
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
