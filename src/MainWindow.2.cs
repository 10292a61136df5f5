using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dordatra;

public partial class MainWindow : Window
{
    // ---- the scope tree: one node per vCenter / datacenter / cluster / host -------------------------
    sealed class ScopeNode
    {
        public string Kind = "", Name = "", Detail = "", State = "";
        public bool Ticked, Held, Open;
        public ScopeNode? Parent;
        public readonly List<ScopeNode> Children = new();
        public CheckBox? Box; public TextBlock? Label; public TextBlock? Note; public StackPanel? Kids;

        // The host nodes this scope holds: itself if it is one, else its descendants'.
        public IEnumerable<ScopeNode> Hosts => Kind == "host" ? new[] { this } : Children.SelectMany(c => c.Hosts);

        public bool Done;
        public string Image = "", DoneBy = "";
        public string Target = "";
    }

    // One sign-in card waiting its turn.
    sealed record SignInRequest(Engine.ScriptRun Run, Model.Lane? Lane, string Message, string User);

    /// <summary>
    /// Refreshes this node's box, label and note from its hosts, then every node below it. With
    /// allowDone set, hosts already done stay patchable.
    /// </summary>
    void UpdateScopeNode(ScopeNode n, bool allowDone)
    {
        var hosts = n.Hosts.ToList();
        int on = hosts.Count(h => h.Ticked), dn = hosts.Count(h => h.Done);
        var patch = allowDone ? hosts : hosts.Where(h => !h.Done).ToList();
        // An empty scope never counts as all done.
        bool all = hosts.Count > 0 && dn == hosts.Count;
        // The box follows only the patchable hosts: disabled when none remain, checked only when
        // each of them is ticked.
        if (n.Box is not null) { n.Box.IsEnabled = patch.Count > 0; n.Box.IsChecked = patch.Count > 0 && patch.All(h => h.Ticked); }
        if (n.Label is not null) n.Label.Opacity = all && !allowDone ? .45 : 1; // recedes, never vanishes
        if (n.Note is not null)
        {
            // Amber marks a partly ticked scope above host level; a host note is never amber.
            n.Note.Foreground = n.Kind != "host" && on > 0 && on < hosts.Count ? App.B("AmberInk") : App.B("Dim");
            string target = n.Kind == "cluster" ? n.Target : "";
            string rule = n.Kind == "cluster" && !EsxiAssociate && n.Image.Length > 0 && !all ? "  ·  rule image " + n.Image : "";
            bool allow = allowDone;
            // Arms are tried in order: host first, then the cluster cases from no hosts down to a
            // partial tick; the last two arms cover every other kind.
            n.Note.Text = n.Kind switch
            {
                _ when n.Kind == "host" => n.Detail + (n.Image.Length > 0 ? ", image " + n.Image : "")
                    + (!n.Done ? "" : n.DoneBy == "build" ? "  ·  already on this ESXi build" : "  ·  already on this image"),
                "cluster" when hosts.Count == 0 => "no hosts",
                "cluster" when all && on == 0 => allow ? $"{HostsText(hosts.Count)}, all already on {target}" : $"already on {target}: nothing to do ({HostsText(hosts.Count)})",
                "cluster" when on == 0 => $"{HostsText(hosts.Count)}" + (dn > 0 ? $", {dn} already on {target}" : "") + rule,
                "cluster" when on == hosts.Count => $"whole cluster, {HostsText(hosts.Count)}" + rule,
                "cluster" => $"{on} of {hosts.Count} hosts ticked: only those are patched" + (dn > 0 ? $" ({dn} already on the image)" : "") + rule,
                _ when on == 0 && all && !allow => $"every host is already on its image: nothing to do ({HostsText(hosts.Count)})",
                _ => on > 0 ? $"{on} of {hosts.Count} hosts ticked"
                    : $"{n.Children.Count} {(n.Kind == "vc" ? "datacenter" : "cluster")}{(n.Children.Count == 1 ? "" : "s")}, {hosts.Count} hosts" + (dn > 0 ? $", {dn} already on their image" : "")
            };
        }
        foreach (var c in n.Children) UpdateScopeNode(c, allowDone);
    }

    // Answer the next queued sign-in; if the box fails, the script falls back to PowerShell's own prompt.
    void NextSignIn()
    {
        // Declared outside the try so the catch can still answer the run that was dequeued.
        SignInRequest? r = null;
        try
        {
            // Returning here still runs the finally, which clears signInOpen and pumps the queue
            // again.
            if (signInQueue.Count == 0) return;
            r = signInQueue.Dequeue();
            AnswerSignIn(r);
        }
        catch (Exception x)
        {
            (r?.Lane?.Model ?? model)?.Note($"The sign-in box failed ({x.Message}), so PowerShell's own prompt is used.", "warn");
            if (r is not null) Reply(r.Run, "{}"); // the script is waiting on an answer that will otherwise never come
        }
        finally { signInOpen = false; PumpSignIns(); }
    }

    // The DRS settings to put back, one line per cluster.
    internal static string DrsRestoreText(IEnumerable<Engine.DrsLedger.Entry> entries) => string.Join("\n", entries.Select(e =>
    {
        string settings = $"  {e.Cluster} in {e.VCenter} (run of {e.At}):";
        // The level sentence is dropped when Full(e.Was) holds; rules and VM overrides are dropped
        // when null or empty.
        string level = Engine.DrsResult.Full(e.Was) ? "" : $" Its DRS level should be {Engine.DrsResult.Words(e.Was)}.";
        string rules = e.Rules is { Count: > 0 } ? $" These DRS rules should be switched on: {string.Join(", ", e.Rules)}." : "";
        return $"{settings}{level}{rules}" + (e.Vms is { Count: > 0 } ? $" These VM overrides should be as shown in brackets: {string.Join(", ", e.Vms)}." : "");
    }));

    // A self-test parameter, or "" when the test does not set it.
    string TestParam(string k) { if (!test.Params.TryGetValue(k, out var v)) return ""; return v; }
    string TestText(string k) { if (!test.Params.TryGetValue(k, out var v)) return ""; return v; }
}
