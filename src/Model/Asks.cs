using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dordatra.Model;

// Reads the prompts the scripts put to the user: the `Key to action` choices they offer, and the plain sentence left once those are taken out.
public static class Asks
{
    public const string OnlyKeys = "The script needs a choice from you.";

    // Each `Key to action` pair, in written order; a key already given keeps its first action.
    public static Dictionary<string, string> Keys(string prompt) {
        var keys = new Dictionary<string, string>();
        // The bracketed tail is stripped first so that no key inside it is read.
        foreach (Match m in KeyRx.Matches(BracketRx.Replace(prompt, ""))) {
            var key = m.Groups[1].Value;
            var action = m.Groups[2].Value.Trim();
            if (action.Length == 0 || keys.ContainsKey(key)) {
                continue;
            }
            // E with an exit action reads "Exit safely". Any other action only gets a capital
            // first letter.
            keys[key] = key == "E" && action.StartsWith("exit", StringComparison.OrdinalIgnoreCase) ? "Exit safely" : char.ToUpperInvariant(action[0]) + action[1..];
        }
        return keys;
    }

    public static bool TypeExit(string prompt) => TypeExitRx.IsMatch(prompt);

    public static string Usual(string key) => key.ToUpperInvariant() switch {
        "C" => "Continue",
        "R" => "Retry",
        "S" => "Skip",
        "X" => "Stop",
        "O" => "Override",
        "Y" => "Yes",
        "N" => "No",
        "E" => "Exit safely",
        _ => key,
    };

    // The prompt without its bracketed tail, yes/no marker and key choices.
    public static string Plain(string prompt) {
        var text = YesNoRx.Replace(BracketRx.Replace(prompt.Trim(), ""), "").Trim();
        var plain = TypeExitRx.Replace(TailRx.Replace(text, ""), "");
        // If nothing was removed, the prompt held no keys, so it is returned without an added full
        // stop.
        if (plain.Length == text.Length) {
            return text;
        }
        plain = Regex.Replace(plain, @"\s+\)", ")");
        plain = Regex.Replace(plain, @"\s{2,}", " ").Trim().TrimEnd(',', ';').Trim();
        if (plain.Length == 0) {
            return OnlyKeys;
        }
        // A full stop is added unless the sentence already ends in . ? ! : or ).
        if (!".?!:)".Contains(plain[^1])) {
            plain += ".";
        }
        return plain;
    }

    /// <summary>
    /// An action runs lazily up to punctuation, the next "or K to", or "or type EXIT".
    /// </summary>
    private static readonly Regex KeyRx = new(@"\b([A-Z])\s+(?:to|for)\s+([a-z][^,.;\[\]()?]*?)(?=\s*(?:[,.;\[\])?]|$)|\s+or\s+[A-Z]\s+(?:to|for)\s|\s*,?\s+or\s+type\s+EXIT\b)");
    private static readonly Regex TailRx = new(@"(?:\s*[,;]?\s*(?:(?:then|or)\s+)?\b[A-Z]\s+(?:to|for)\s+[a-z][^,.;\[\]()?]*)+");
    private static readonly Regex TypeExitRx = new(@"\s*,?\s*(?:or\s+)?\btype\s+EXIT\b");
    private static readonly Regex BracketRx = new(@"\s*\[[^\]]*\]\s*$");
    private static readonly Regex YesNoRx = new(@"\s*\((?:y/n|yes/no)\)", RegexOptions.IgnoreCase);
}
