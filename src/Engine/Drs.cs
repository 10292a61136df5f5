using System.IO;

namespace Dordatra.Engine;

/// <summary>
///     Runs the DRS worker script (<c>tools/Set-ClusterDrs.ps1</c>), which talks to vCenter. The window reads DRS's
///     level, its rules and its VM overrides on every cluster before that cluster is touched, and puts each of them
///     back afterwards. The script answers with one result line that carries names and is read as it arrives.
/// </summary>
public static class Drs
{
    /// <summary>
    ///     The script's path next to a published build (<c>tools/</c> sits next to the exe) or two levels up from the
    ///     build folder, where <c>tools/</c> lives during development.
    /// </summary>
    public static string ScriptPath()
    {
        // The published layout is tried first, then the development layout two levels up. The
        // first file that exists wins.
        foreach (var rel in new[] { "tools\\Set-ClusterDrs.ps1", "..\\..\\tools\\Set-ClusterDrs.ps1" })
        {
            var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rel));
            if (File.Exists(path))
            {
                return path;
            }
        }

        // When neither file exists, the published path is still returned, so Run's existence check
        // names that path in its failure.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tools", "Set-ClusterDrs.ps1"));
    }

    /// <summary>
    ///     Runs the worker once. <paramref name="action" /> names the step for the script; <paramref name="blob" />
    ///     goes to it on standard input, never through a file. <paramref name="rules" /> is a list of DRS rules as
    ///     <see cref="DrsText.Keys" /> writes it, and <paramref name="vms" /> a list of overrides as
    ///     <see cref="DrsText.Tokens" /> writes it (empty where not needed).
    /// </summary>
    /// <returns>
    ///     The worker's result, or a failure saying why nothing could be read or changed.
    /// </returns>
    public static async Task<DrsResult> Run(
        string engine, string action, string server, string cluster, string level, string user,
        string blob, string testCredential, string fake, string rules = "", CancellationToken stop = default, string vms = "")
    {
        var script = ScriptPath();
        // ScriptPath can return a path that does not exist, so the file is checked here before
        // anything is started.
        if (!File.Exists(script))
        {
            return DrsResult.Fail("the DRS script is missing: " + script);
        }

        var info = new System.Diagnostics.ProcessStartInfo
        {
            FileName = engine,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList quotes each item on its own, so a cluster or user name with spaces reaches
        // the script as a single argument.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-Action", action, "-Server", server, "-Cluster", cluster, "-User", user })
        {
            info.ArgumentList.Add(a);
        }

        // The optional arguments are passed only when they are not empty. Otherwise the script
        // sees them absent, not empty.
        if (level.Length > 0)
        {
            info.ArgumentList.Add("-Level");
            info.ArgumentList.Add(level);
        }

        if (rules.Length > 0)
        {
            info.ArgumentList.Add("-Rules");
            info.ArgumentList.Add(rules);
        }

        if (vms.Length > 0)
        {
            info.ArgumentList.Add("-Vms");
            info.ArgumentList.Add(vms);
        }

        if (action == "automate")
        {
            info.ArgumentList.Add("-Exact");
        }

        if (testCredential.Length > 0)
        {
            info.ArgumentList.Add("-CredentialFile");
            info.ArgumentList.Add(testCredential);
        }

        if (fake.Length > 0)
        {
            info.ArgumentList.Add("-Fake");
            info.ArgumentList.Add(fake);
        }

        // Same rule as the toolkit scripts: the worker loads PowerCLI fresh, with no inherited module path of the engine's.
        ScriptRun.CleanModulePath(info, engine);
        using var proc = new System.Diagnostics.Process { StartInfo = info };
        try
        {
            // A start failure, such as the engine not being found, becomes a failed result rather
            // than an exception to the caller.
            proc.Start();
        }
        catch (Exception e)
        {
            return DrsResult.Fail("could not start PowerShell: " + e.Message);
        }

        try
        {
            // Either the window's stop or the four-minute limit ends every wait below. The cancel
            // handler tells the two apart by checking stop.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
            limit.CancelAfter(TimeSpan.FromMinutes(4));
            try
            {
                // The blob goes in on standard input. Closing the input then marks its end for a
                // script that reads to the end.
                await proc.StandardInput.WriteLineAsync(blob).ConfigureAwait(false);
                proc.StandardInput.Close();
            }
            catch (IOException)
            {
            } // the worker closed its input early; the result line below says what went wrong

            // Standard error is read while standard output is read, so a worker that fills its
            // error pipe cannot stall the read loop.
            var errTask = proc.StandardError.ReadToEndAsync(limit.Token);
            string? found = null;
            // If more than one result line comes, the last one wins.
            for (string? line; (line = await proc.StandardOutput.ReadLineAsync(limit.Token).ConfigureAwait(false)) != null;)
            {
                if (line.StartsWith("@@DRS ", StringComparison.Ordinal))
                {
                    // 6 is the length of "@@DRS ", so what is kept is the JSON after the prefix.
                    found = line[6..];
                }
                // anything else the script writes is dropped, not logged
            }

            // Output ends when the pipe closes. Waiting for exit here is bounded by the same
            // limit.
            await proc.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            if (found == null)
            {
                // Standard error is used only when no result line came. Its first three non-empty
                // lines are joined into one line of text.
                var err = (await errTask.ConfigureAwait(false)).Trim();
                return DrsResult.Fail(err.Length > 0 ? string.Join(" ", err.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(3)) : "the DRS step gave no answer");
            }

            // Malformed JSON throws here, and the general catch below turns that into "the DRS
            // step failed".
            using var doc = System.Text.Json.JsonDocument.Parse(found);
            var e = doc.RootElement;
            // A missing "ok", or any value other than JSON true, counts as failure.
            if (!Flag(e, "ok"))
            {
                // A failed result still carries the missing rules and VMs, so Gone can word what
                // could not come back.
                var failed = DrsResult.Fail(Get(e, "error")) with { Missing = Ints(e, "missing"), MissingVms = Strs(e, "missingVms") };
                // StillLeft is set only when leftRules is an array. Without it, Narrow keeps
                // everything as possibly left. Entries that are not numbers are skipped.
                if (e.TryGetProperty("leftRules", out var lr) && lr.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var ks = new List<int>();
                    foreach (var k in lr.EnumerateArray())
                    {
                        if (k.TryGetInt32(out var kv))
                        {
                            ks.Add(kv);
                        }
                    }

                    failed = failed with { StillLeft = (Flag(e, "leftLevel"), ks, Strs(e, "leftVms")) };
                }

                return failed;
            }

            var list = new List<DrsRule>();
            if (e.TryGetProperty("rules", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var r in arr.EnumerateArray())
                {
                    if (r.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    // A rule without a readable numeric key gets key 0.
                    list.Add(new DrsRule(r.TryGetProperty("key", out var k) && k.TryGetInt32(out var kv) ? kv : 0, Get(r, "name"), Get(r, "kind")));
                }
            }

            // A missing or non-numeric alreadyOff counts as 0, so no "already off" sentence is
            // added.
            var alreadyOff = e.TryGetProperty("alreadyOff", out var a) && a.TryGetInt32(out var av) ? av : 0;
            var vmlist = new List<DrsVm>();
            if (e.TryGetProperty("vms", out var varr) && varr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var v in varr.EnumerateArray())
                {
                    if (v.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        vmlist.Add(new DrsVm(Get(v, "key"), Get(v, "name"), Get(v, "was"), Get(v, "token")));
                    }
                }
            }

            return new DrsResult(true, Flag(e, "enabled"), Get(e, "level"), Flag(e, "changed"), Get(e, "was"), "") { Rules = list, Missing = Ints(e, "missing"), AlreadyOff = alreadyOff, Vms = vmlist, MissingVms = Strs(e, "missingVms") };
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is ended, not only the engine. Errors are swallowed because
            // the process can exit between the check and the kill.
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill(true);
                }
            }
            catch (Exception)
            {
            }

            // Checking stop tells a window close apart from the four-minute limit, since both
            // cancel the linked token.
            return DrsResult.Fail(stop.IsCancellationRequested ? "the DRS step was stopped because the window was closing" : "the DRS step did not answer within four minutes");
        }
        catch (Exception e)
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill(true);
                }
            }
            catch (Exception)
            {
            }

            return DrsResult.Fail("the DRS step failed: " + e.Message);
        }
    }

    // The first reads whatever value of the object is there, as text, and a missing key as an empty string; the second
    // is true only for a JSON true; the arrays skip whatever is not a number. Internal so a test can reach them.
    internal static string Get(System.Text.Json.JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.ToString() : "";
    /// <summary>
    /// Only a JSON true counts. A string "true", a number or a missing key all read as false.
    /// </summary>
    internal static bool Flag(System.Text.Json.JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// A missing key or a non-array gives an empty list, and entries that are not whole numbers fit
    /// for an int are skipped.
    /// </summary>
    internal static List<int> Ints(System.Text.Json.JsonElement e, string n)
    {
        var list = new List<int>();
        if (e.TryGetProperty(n, out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var v in arr.EnumerateArray())
            {
                if (v.TryGetInt32(out var k))
                {
                    list.Add(k);
                }
            }
        }

        return list;
    }

    /// <summary>
    ///     Ids, whether the worker put them as an array or as one bare string: ConvertTo-Json (PS 5.1) writes a single
    ///     item as <c>"missingVms":"vm-1"</c>, which read only as an array would be lost.
    /// </summary>
    internal static List<string> Strs(System.Text.Json.JsonElement e, string n)
    {
        var list = new List<string>();
        if (!e.TryGetProperty(n, out var el))
        {
            return list;
        }

        // Array items become text whatever their kind. A value that is neither an array nor a
        // string, such as null, gives an empty list.
        if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var v in el.EnumerateArray())
            {
                list.Add(v.ToString());
            }
        }
        else if (el.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            list.Add(el.GetString() ?? "");
        }

        return list;
    }
}
