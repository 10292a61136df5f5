/*
 * Builds the sentences the rollback-reconnect watch shows: fixed texts, plus one formatter for
 * each kind of watch event, each filled with the cluster or host name and the event's error text.
 * HostReconnect.Pump picks the formatter from the event type and passes a kind or reason string
 * that chooses among the wordings. EndWords reads the tiles' Recon words afterwards to name the
 * hosts the tool reconnected.
 */
using System.Runtime.CompilerServices;

namespace Dordatra.Model;

/// <summary>The vocabulary the rollback-reconnect notes and row words use, in one place.</summary>
public static class ReconText
{
    public const string Row = "A host that comes back Disconnected is connected again with the ESXi root sign-in you type for its cluster: at once where vCenter recorded the weak-password error for it, otherwise after 5 minutes Disconnected. Up to 3 attempts, a minute apart. The tool never tries a wrong root password twice, and never takes a host over from another vCenter. Hosts already Disconnected before the run are left alone.";
    public const string Off = "Switched off in toolkit.json (\"HostReconnect\": false). A host that comes back Disconnected is left to the script and to you.";
    public const string FakeOn = "TEST SETTING: with the stand-in test script, the reconnect watch reads a stand-in file (ReconFake in toolkit.json), not a vCenter.";
    public const string ByHandHow = "Reconnect it by hand in vCenter (right click the host, Connection, Connect).";
    public const string Done = "Reconnected by the tool";

    /// <summary>
    /// Trims first so a trailing space cannot hide the periods, then drops every trailing period,
    /// so the error can sit in parentheses or mid-sentence without a doubled stop: " timed out. "
    /// becomes "timed out".
    /// </summary>
    private static string Plain(string error) => error.Trim().TrimEnd('.');

    /// <summary>
    /// The left-alone clause is added only when the list has names, so an empty list leaves the
    /// first sentence alone; the names [a, b] add " Left alone, ...: a, b."
    /// </summary>
    public static string Ready(string c, IReadOnlyList<string> leftAlone) =>
        $"Reconnect watch on '{c}': a host that comes back Disconnected is connected again with the ESXi root sign-in, up to 3 attempts." +
        (leftAlone.Count == 0 ? "" : $" Left alone, because already Disconnected before this run: {string.Join(", ", leftAlone)}.");

    public static string NoRoot(string c) =>
        $"No ESXi root sign-in was given for '{c}', so the tool does not reconnect a host that comes back Disconnected there.";

    public static string NotStarted(string c, string why) =>
        $"The reconnect watch on '{c}' could not start ({Plain(why)}). A host that comes back Disconnected is not reconnected by the tool; the script's own handling still applies.";

    public static string Ended(string c) =>
        $"The reconnect watch on '{c}' ended by itself. A host that comes back Disconnected from here on is not reconnected by the tool; the script's own handling still applies.";

    public static string Lost(string c, string error) =>
        $"The reconnect watch on '{c}' cannot read from the vCenter ({Plain(error)}). It keeps trying.";

    public static string Recovered(string c) =>
        $"The reconnect watch on '{c}' is reading from the vCenter again.";

    /// <summary>
    /// Only why == "weak" uses the error text; any other reason, including an empty one, gets the
    /// stayed-Disconnected wording and the error is not shown.
    /// </summary>
    public static string Seen(string host, string why, string error) => why == "weak"
        ? $"{host} came back Disconnected: vCenter could not finish connecting it ({Plain(error)}). Reconnecting it with the ESXi root sign-in."
        : $"{host} has stayed Disconnected in vCenter. Reconnecting it with the ESXi root sign-in.";

    public static string Try(string host, int n, int of) =>
        $"Reconnecting {host}: attempt {n} of {of}.";

    /// <summary>
    /// The attempt number is named only after the first attempt: n = 1 gives "h is connected again.
    /// The script's...", and n = 2 adds ", on attempt 2".
    /// </summary>
    public static string Ok(string host, int n) => host + " is connected again" +
        (n > 1 ? $", on attempt {n}" : "") + ". The script's own checks on it carry on as normal.";

    /// <summary>
    /// Any kind other than "busy" or "weak", including an empty one, falls to the last wording,
    /// which shows the error; the "weak" wording leaves the error out.
    /// </summary>
    public static string Fail(string host, int n, int of, string kind, string error) => kind switch
    {
        // A busy vCenter, not a failed attempt.
        "busy" => $"{host}: vCenter is already working on this host ({Plain(error)}), so the tool waits and looks again shortly. This is not counted as an attempt.",
        "weak" => $"{host}: attempt {n} of {of} was refused with the weak-password error again. Trying again shortly.",
        _ => $"{host}: attempt {n} of {of} did not connect it ({Plain(error)}). Trying again shortly.",
    };

    /// <summary>
    /// Kinds other than "cert" and "managed" fall to the last wording, where n sets the plural: n =
    /// 1 reads "after 1 attempt", n = 3 reads "after 3 attempts".
    /// </summary>
    public static string GaveUp(string host, int n, string kind, string error) => kind switch
    {
        "cert" => $"{host}: vCenter does not trust this host's certificate, so the tool did not reconnect it ({Plain(error)}). {ByHandHow} Accept the certificate there only if it is the right host.",
        // A refusal with the host's own reason: the host is another vCenter's and must not be taken over.
        "managed" => $"{host}: the host says another vCenter manages it, so the tool did not reconnect it ({Plain(error)}). The tool never takes a host over. Check where this host belongs before reconnecting it by hand.",
        _ => $"{host} is still Disconnected after {n} attempt{(n == 1 ? "" : "s")}: {Plain(error)}. {ByHandHow} The script keeps waiting for it meanwhile.",
    };

    /// <summary>
    /// Pump writes this for a "stopped" event, the same event that marks the host as waiting on a
    /// person.
    /// </summary>
    public static string Auth(string c, string host, string error) =>
        $"vCenter refused the ESXi root sign-in for {host} ({Plain(error)}). No more reconnects are tried on '{c}', so the root account cannot be locked out by repeated attempts. Reconnect disconnected hosts there by hand.";

    public static string Back(string host) => host + " is connected again.";

    /// <summary>The end note naming the hosts the tool reconnected; "" when there were none.</summary>
    public static string EndWords(IEnumerable<TileVm> tiles)
    {
        // A tile counts only while its Recon is exactly Done, so a host later given "Connected
        // again" by a "back" event is not counted.
        var back = tiles.Where(t => t.Recon == Done).Select(t => t.Name).ToList();
        // No matching tiles gives "", so a caller can skip the note; at most eight names are
        // listed, so ten hosts read "10 hosts ... were reconnected by the tool:" followed by eight
        // names and ", and more."
        return back.Count == 0 ? "" : (back.Count == 1 ? "1 host" : $"{back.Count} hosts") +
            $" came back Disconnected and {(back.Count == 1 ? "was" : "were")} reconnected by the tool: {string.Join(", ", back.Take(8))}{(back.Count > 8 ? ", and more" : "")}.";
    }
}
