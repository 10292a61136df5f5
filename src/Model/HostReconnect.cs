using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>
/// The rollback-reconnect watch for one cluster's run, turned into its visible record:
/// a note for each event and the host's own tile, and the list of hosts still waiting
/// on a person.
/// </summary>
public sealed class HostReconnect
{
    private readonly RunModel model;
    private readonly string cluster;
    private ReconnectWatch? watch;

    /// <summary>Hosts the tool could not bring back, waiting on a person to do it.</summary>
    public HashSet<string> ByHand { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The latest word per host, kept so Pump can draw it again onto its tile each time. It uses
    /// the same case-insensitive match as ByHand and Tile.
    /// </summary>
    private readonly Dictionary<string, (string Words, bool ByHand)> said = new(StringComparer.OrdinalIgnoreCase);

    public HostReconnect(RunModel model, string cluster) => (this.model, this.cluster) = (model, cluster);

    public void Start(string engine, string server, IReadOnlyList<string> hosts,
        string vcUser, string vcBlob, string rootUser, string rootBlob, string testCredential, string? fake, string? timing)
    {
        var w = new ReconnectWatch();
        var why = w.Start(engine, server, cluster, hosts, vcUser, vcBlob, rootUser, rootBlob, testCredential, fake, timing);
        // On failure the watch stays null, so Pump only redraws remembered words and returns 0.
        if (why is not null) { model.Note(ReconText.NotStarted(cluster, why), "warn"); return; }
        watch = w;
    }

    private const string StillOut = "Still Disconnected: reconnect it by hand";

    private TileVm? Tile(string host) => model.Tiles.FirstOrDefault(t => t.Name.Equals(host, StringComparison.OrdinalIgnoreCase));

    private void Say(string host, string words, bool byHand = false)
    {
        // An event with no host name leaves no entry and touches no tile.
        if (host.Length == 0) return;
        said[host] = (words, byHand);
        if (byHand) ByHand.Add(host); else ByHand.Remove(host);
        Show(host);
    }

    private void Show(string host)
    {
        var t = Tile(host);
        if (t is null || !said.TryGetValue(host, out var s)) return;
        if (t.Recon != s.Words) t.Recon = s.Words;
        // Attention is set only on the change into by-hand. The redraw on later pumps does not set
        // it again.
        if (s.ByHand && !t.ReconByHand)
        {
            t.ReconByHand = true;
            t.Attention = true;
        }
        else if (!s.ByHand && t.ReconByHand)
        {
            // A host can come back after it was left to a person in the same run:
            // the remembered word must not answer for it any more.
            t.ReconByHand = false;
            // A status that still begins "Needs attention", a host left in Maintenance mode or one
            // with a note has another reason, so its attention stays.
            if (!t.Status.StartsWith("Needs attention", StringComparison.Ordinal) && !t.Out && t.Note.Length == 0) t.Attention = false;
        }
    }

    /// <summary>Drains the watch onto the tiles and one note per event. Returns the event count, for the poll.</summary>
    public int Pump()
    {
        // A host's word is re-drawn onto its tile each pump.
        foreach (var host in said.Keys.ToList()) Show(host);
        if (watch is null) return 0;
        var n = 0;
        // At most 200 events are taken per pump. The rest stay queued for the next one.
        while (n < 200 && watch.Events.TryDequeue(out var e))
        {
            n++;
            switch (e.T)
            {
                case "ready":
                    model.Note(ReconText.Ready(cluster, e.LeftAlone), "dim");
                    break;
                case "seen":
                    Say(e.Host, "Came back Disconnected: reconnecting");
                    model.Note(ReconText.Seen(e.Host, e.Why, e.Error), "warn");
                    break;
                case "try":
                    Say(e.Host, $"Reconnecting: attempt {e.N} of {e.Of}");
                    model.Note(ReconText.Try(e.Host, e.N, e.Of), "dim");
                    break;
                case "ok":
                    Say(e.Host, ReconText.Done);
                    model.Note(ReconText.Ok(e.Host, e.N), "ok");
                    break;
                case "fail":
                    // An auth refusal hands the host to a person at once and writes no note for
                    // this event.
                    if (e.Kind == "auth") { Say(e.Host, StillOut, byHand: true); break; }
                    if (e.Kind == "busy") Say(e.Host, "vCenter is busy with this host: waiting");
                    else Say(e.Host, $"Attempt {e.N} of {e.Of} did not connect it: trying again");
                    // Busy is not an attempt, so its note is dim rather than a warning.
                    model.Note(ReconText.Fail(e.Host, e.N, e.Of, e.Kind, e.Error), e.Kind == "busy" ? "dim" : "warn");
                    break;
                case "gaveup":
                    Say(e.Host, StillOut, byHand: true);
                    model.Note(ReconText.GaveUp(e.Host, e.N, e.Kind, e.Error), "bad");
                    break;
                case "stopped":
                    Say(e.Host, StillOut, byHand: true);
                    model.Note(ReconText.Auth(cluster, e.Host, e.Error), "bad");
                    break;
                case "back":
                    Say(e.Host, "Connected again");
                    model.Note(ReconText.Back(e.Host), "ok");
                    break;
                case "error":
                    // Fatal only picks the could-not-start wording. The watch is cleared only by
                    // "ended".
                    if (e.Fatal)
                    {
                        model.Note(ReconText.NotStarted(cluster, e.Error), "warn");
                    }
                    else model.Note(ReconText.Lost(cluster, e.Error), "warn");
                    break;
                case "recovered":
                    model.Note(ReconText.Recovered(cluster), "dim");
                    break;
                case "ended":
                    // Returns at once, so anything queued behind "ended" is never read.
                    watch = null;
                    model.Note(ReconText.Ended(cluster), "warn");
                    return n;
            }
        }
        return n;
    }

    /// <summary>Stops the watch after a last pump.</summary>
    public void Stop()
    {
        // The last pump failing must not keep the watch from being stopped.
        try { Pump(); } catch (Exception) { /* a tile gone already: nothing to show */ }
        var w = watch;
        // Cleared before stopping, so a pump from here on finds no watch.
        watch = null;
        w?.Stop();
    }
}
