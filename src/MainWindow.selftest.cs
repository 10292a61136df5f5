/*
 * Turns command-line arguments into a self-test run only when --selftest is present, and otherwise
 * returns null. Each option's value is the token that follows its name. Answers and credentials
 * are read from semicolon-separated pairs, and units and additions from lists written as
 * name:host+host. Decide then answers each engine prompt from those answers. It keeps the set of
 * answers already used across calls, so one instance has to serve the whole run. Live runs are
 * allowed only for some tools or for a script that IsStandIn accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dordatra.Model;

namespace Dordatra;

/// <summary>A self-test run: its options as read from the command line,
/// and the answers it gives to the engines' prompts.</summary>
public sealed class SelfTest
{
    /// <summary>
    /// Zero when --atonce is absent or is not a number.
    /// </summary>
    public int AtOnce { get; init; }

    public bool KeysOnce { get; init; }

    public bool Live { get; init; }

    /// <summary>Whether --live was given for a tool or script that may
    /// not run live.</summary>
    public bool LiveRefused { get; init; }

    /// <summary>The credentials given with --creds as JSON, or null when
    /// there are none.</summary>
    public string? CredentialsJson()
    {
        // No credentials gives null, not "[]"; otherwise an array such as
        // [{"Name":"a","Value":"b"}].
        if (Creds.Count != 0)
        {
            return JsonSerializer.Serialize(
                Creds.Select(c => new { Name = c.Item1, Value = c.Item2 }));
        }
        return null;
    }

    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>
    /// True only when the file name starts with "Stub-", in any case, and its folder is tests under
    /// AppContext.BaseDirectory or ..\..\tests from there. Trailing backslashes are trimmed on both
    /// sides, so they do not affect the match.
    /// </summary>
    internal static bool IsStandIn(string? script)
    {
        if (script is null || !Path.GetFileName(script).StartsWith("Stub-",
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // A malformed path throws here and ends in the catch, which gives false.
            var folder = (Path.GetDirectoryName(Path.GetFullPath(script)) ?? "").TrimEnd('\\');
            foreach (var did in new[] { "tests", @"..\..\tests" })
            {
                if (folder.Equals(Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory, did)).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    public static SelfTest? FromArgs(string[] args)
    {
        // Without this flag no other option is read at all.
        if (!args.Contains("--selftest"))
        {
            return null;
        }

        // The value that follows an option, or null when it is absent.
        string? Option(string name)
        {
            // Only the first occurrence counts, and a name given as the last argument gives null.
            // The following token is taken as it stands, so "--tool --live" gives "--live".
            var i = Array.IndexOf(args, name);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        var parameters = new Dictionary<string, string>();
        var given = Option("--params");
        if (given is not null)
        {
            // Requires a JSON object; a JSON null gives no parameters. String values keep their
            // raw text, and any other value keeps its JSON text.
            foreach (var p in JsonSerializer.Deserialize<
                Dictionary<string, JsonElement>>(given)
                ?? new Dictionary<string, JsonElement>())
            {
                parameters[p.Key] = p.Value.ToString();
            }
        }

        var answers = new List<(string, string)>();
        var ans = Option("--answers");
        if (ans is not null)
        {
            foreach (var piece in ans.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Split at the last '=', so "a=b=c" gives the prompt text "a=b" and the answer
                // "c". A piece that starts with '=' is skipped.
                var i = piece.LastIndexOf('=');
                if (i > 0)
                {
                    answers.Add((piece[..i], piece[(i + 1)..]));
                }
            }
        }

        var creds = new List<(string, string)>();
        var cred = Option("--creds");
        if (cred is not null)
        {
            foreach (var piece in cred.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Split at the first '=', so "user=p=w" gives the name "user" and the value "p=w".
                var i = piece.IndexOf('=');
                if (i > 0)
                {
                    creds.Add((piece[..i], piece[(i + 1)..]));
                }
            }
        }

        var tool = Option("--tool") ?? "";
        // This uses the tool exactly as given, "" when absent, while Tool defaults to "esxi"; so
        // the default tool is live only through an accepted script.
        var live = tool is "image" or "rules" or "vcu" || IsStandIn(Option("--script"));
        // Examples: --pick all gives 0 and junk gives 1; --size 1280x720 gives 1280 by 720, while
        // "1280xabc" gives 1280 by 0; --units "a:h1+h2;b" gives a with [h1, h2] and b with none.
        var selfTest = new SelfTest
        {
            Creds = creds,
            Engine = Option("--engine") ?? "",
            Live = args.Contains("--live") && live,
            LiveRefused = args.Contains("--live") && !live,
            Tool = Option("--tool") ?? "esxi",
            Script = Option("--script") ?? "",
            VCenters = (Option("--vc") ?? "").Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Params = parameters,
            Pick = Option("--pick") == "all" ? 0
                : int.TryParse(Option("--pick"), out var pick) ? pick : 1,
            AtOnce = int.TryParse(Option("--atonce"), out var ao) ? ao : 0,
            Assoc = Option("--assoc") ?? "",
            Image = Option("--image") ?? "",
            Units = (Option("--units") ?? "").Split(';',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(u => u.Split(':', 2)).Select(u => (u[0],
                    u.Length > 1 ? u[1].Split('+',
                            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                        : new List<string>())).ToList(),
            Add = (Option("--add") ?? "").Split(';',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(u => u.Split(':', 2)).Select(u => (u[0],
                    u.Length > 1 ? u[1].Split('+',
                            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                        : new List<string>())).ToList(),
            AddAt = int.TryParse(Option("--addat"), out var at) ? at : 6,
            Out = Option("--out") ?? Path.Combine(Path.GetTempPath(), "dordatra-selftest"),
            PressKeys = !args.Contains("--nokeys"),
            KeysOnce = args.Contains("--keysonce"),
            TimeoutMinutes =
                int.TryParse(Option("--timeout"), out var to) ? to : 20,
            CloseAt = Option("--closeat") ?? "",
            CloseWait = int.TryParse(Option("--closewait"), out var cw) ? cw : 60,
            Width = Option("--size")?.Split('x') is { Length: 2 } s
                && int.TryParse(s[0], out var w) ? w : 0,
            Height = Option("--size")?.Split('x') is { Length: 2 } s2
                && int.TryParse(s2[1], out var h) ? h : 0,
            Answers = answers,
        };
        return selfTest;
    }

    /// <summary>The answer to an engine's prompt: the first --answers
    /// entry the prompt names that is not yet used, else the last one it
    /// names, else a fixed answer for the run mode and the next action,
    /// else "No", else the first choice that neither exits nor goes live.</summary>
    public string Decide(Question q)
    {
        // Scans every answer: the first matching one not yet used is returned and marked, and last
        // keeps the final match. With ("Continue","Y") and ("Continue","N"), three Continue
        // prompts get Y, N, N.
        var last = -1;
        for (var i = 0; i < Answers.Count; i++)
        {
            if (q.Prompt.Contains(Answers[i].Item1, StringComparison.OrdinalIgnoreCase))
            {
                last = i;
                if (used.Add(i))
                {
                    return Answers[i].Item2;
                }
            }
        }
        if (last >= 0)
        {
            return Answers[last].Item2;
        }
        // The fixed answers apply only when no --answers entry matches the prompt.
        if (q.Prompt.StartsWith("Select run mode", StringComparison.OrdinalIgnoreCase))
        {
            return "2";
        }
        if (q.Prompt.StartsWith("Select next action", StringComparison.OrdinalIgnoreCase))
        {
            return "3";
        }
        // The label must equal "No" exactly, case included.
        var no = q.Choices.FirstOrDefault(x => x.Label == "No");
        if (no is not null)
        {
            return no.Answer;
        }
        // Skips any choice whose answer is "E" or whose label mentions LIVE; an empty string is
        // returned when every choice is skipped.
        var safe = q.Choices.FirstOrDefault(x =>
            !x.Answer.Equals("E", StringComparison.OrdinalIgnoreCase)
            && !x.Label.Contains("LIVE", StringComparison.OrdinalIgnoreCase));
        if (safe is not null)
        {
            return safe.Answer;
        }
        return "";
    }

    public string Tool { get; init; } = "esxi";

    public string Script { get; init; } = "";

    public List<string> VCenters { get; init; } = [];

    public Dictionary<string, string> Params { get; init; } = new();

    public int Pick { get; init; } = 1;

    public List<(string Name, List<string> Hosts)> Units { get; init; } = [];

    public string Assoc { get; init; } = "";

    public List<(string Host, List<string> Expect)> Add { get; init; } = [];

    public int AddAt { get; init; } = 6;

    public string Image { get; init; } = "";

    public string Out { get; init; } = Path.Combine(Path.GetTempPath(),
        "dordatra-selftest");

    public bool PressKeys { get; init; } = true;

    public string Engine { get; init; } = "";

    /// <summary>
    /// The indices of answers already returned; it is shared by all Decide calls on this instance.
    /// </summary>
    readonly HashSet<int> used = new();

    public List<(string, string)> Creds { get; init; } = [];

    public int TimeoutMinutes { get; init; } = 20;

    public string CloseAt { get; init; } = "";

    public int CloseWait { get; init; } = 60;

    public List<(string, string)> Answers { get; init; } = [];
}
