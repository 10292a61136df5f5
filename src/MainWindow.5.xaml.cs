/*
 * Drives the vCenter upgrade page of the main window. It keeps editable rows of vCenter and ESXi
 * host names, groups them by a site code read from each vCenter's name, and shows one ISO box for
 * the whole list or one per site. It validates what was typed, serialises the rows to CSV, and
 * checks the last dry-run record against a SHA-256 of that same CSV. It also checks the approval
 * needed for the group-snapshot-once way, and builds the parameter dictionary for the upgrade
 * script. The vcuRows list must stay in the same order as the children of the VcuRows panel,
 * because moves and look-ups go by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Dordatra.Engine;
using Dordatra.Model;

#nullable disable

namespace Dordatra
{
    public partial class MainWindow
    {
        // one vCenter per row: name, its ESXi host, the VM name on that host (usually the same).
        void AddVcuRow(string vc = "", string host = "", string vm = "")
        {
            // Each row is its own Grid; the panel's child index is the row's position in the
            // upgrade order.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // The five columns are a 28 px row number, vCenter, host, VM name, and a 104 px strip
            // of buttons.
            foreach (var w in new[] { new GridLength(28), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(0.75, GridUnitType.Star), new GridLength(104) })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            // The number TextBlock is added first, so it is always Children[0]; RenumberVcuRows
            // depends on that.
            var num = new TextBlock { FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"), Foreground = App.B("Dim"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
            g.Children.Add(num);
            var (vcb, hb, vmb) = (tb(vc, 1), tb(host, 2), tb(vm, 3));
            // The VM box is created but hidden, and the host box spans its column, so only vCenter
            // and host are typed.
            vmb.Visibility = Visibility.Collapsed; Grid.SetColumnSpan(hb, 2);
            var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(tools, 4);
            btn("↑", "Upgrade earlier", () => MoveVcuRow(g, -1));
            btn("↓", "Upgrade later", () => MoveVcuRow(g, 1));
            // The tuple is found by its vCenter box's parent, so the vcuRows list stays in step
            // with the panel, and the remaining rows are renumbered.
            btn("×", "Remove this vCenter", () => { ((Panel)VcuRows).Children.Remove(g); vcuRows.RemoveAll(x => x.Item1.Parent == g); RenumberVcuRows(); });
            g.Children.Add(tools);
            void btn(string txt, string tip, Action a)
            {
                var b = new Button { Content = txt, Style = (Style)FindResource("Btn"), MinHeight = 0, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 4, 0), ToolTip = tip, FocusVisualStyle = null };
                // The tooltip doubles as the accessible name, so the arrow and × buttons are
                // announced by their meaning.
                AutomationProperties.SetName(b, tip); b.Click += (_, _) => a();
                tools.Children.Add(b);
            }
            TextBox tb(string text, int column)
            {
                var t = new TextBox { Text = text, MinHeight = 36, Margin = new Thickness(0, 0, 6, 0), FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono") };
                AutomationProperties.SetName(t, (column == 1 ? "vCenter" : column == 2 ? "ESXi host" : "VM name") + " on this row");
                // Every edit raises Inputs_Changed, the same as the page's other inputs.
                t.TextChanged += Inputs_Changed;
                Grid.SetColumn(t, column); g.Children.Add(t);
                return t;
            }
            ((Panel)VcuRows).Children.Add(g);
            // The tuple is appended after the grid, so list index and panel index match for the
            // new last row.
            vcuRows.Add((vcb, hb, vmb));
            RenumberVcuRows();
        }

        void MoveVcuRow(Grid g, int by)
        {
            // Index −1 means the grid is no longer in the panel. A move past either end returns
            // unchanged; for example, with 3 rows, index 2 moved by +1 gives 3, which is not below
            // 3.
            var at = ((Panel)VcuRows).Children.IndexOf(g);
            var to = at + by;
            if (at < 0 || to < 0 || to >= ((Panel)VcuRows).Children.Count) return;
            // The tuple is taken before removal, and both collections are updated at the same
            // indexes to keep them parallel.
            var r = vcuRows[at];
            ((Panel)VcuRows).Children.RemoveAt(at); vcuRows.RemoveAt(at);
            ((Panel)VcuRows).Children.Insert(to, g); vcuRows.Insert(to, r);
        }
        void RenumberVcuRows()
        {
            for (int i = 0; i < ((Panel)VcuRows).Children.Count; i++)
                if (((Panel)VcuRows).Children[i] is Grid g && g.Children[0] is TextBlock t) t.Text = i + 1 + ".";
        }

        /// <summary>
        /// The VM name is always returned empty, and rows with both boxes blank are dropped, so row
        /// numbers in messages count only the filled rows.
        /// </summary>
        List<(string vc, string host, string vm)> VcuList() => vcuRows.Select(r => (vc: r.Item1.Text.Trim(), host: r.Item2.Text.Trim(), vm: "")).Where(r => r.vc.Length + r.host.Length > 0).ToList();
        /// <summary>
        /// An IPv4-style name is kept whole; any other name is cut at its first dot, so
        /// "vc01.lab.local" becomes "vc01".
        /// </summary>
        internal static string ShortName(string name) => Regex.IsMatch(name, @"^\d{1,3}(\.\d{1,3}){3}$") ? name : name.Split('.')[0];
        // Some sites name their vCenters FQDN-style and others by short name.
        // The site is the first letter-then-two-digits pair before "vsp".
        static string VcuSite(string vc) { var m = Regex.Match(ShortName(vc), @"([a-z]\d{2})vsp\d", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value.ToLowerInvariant() : ""; }
        /// <summary>
        /// Rows with no vCenter are skipped. A name with no site code gives "", which counts as a
        /// site of its own.
        /// </summary>
        static List<string> VcuSites(List<(string vc, string host, string vm)> rows) => rows.Where(r => r.vc.Length > 0).Select(r => VcuSite(r.vc)).Distinct().ToList();
        /// <summary>True when the vCenters sit at more than one site.</summary>
        bool VcuPerSite(List<(string vc, string host, string vm)> rows) => VcuSites(rows).Count > 1;
        /// <summary>
        /// When the list is per site, the ISO comes from that site's box, or "" if no box exists
        /// yet; otherwise it comes from the single VcuIso box.
        /// </summary>
        string VcuIsoFor(string vc, bool perSite) => perSite ? (vcuSiteIso.TryGetValue(VcuSite(vc), out var t) ? t.Text.Trim() : "") : VcuIso.Text.Trim();

        /// <summary>One ISO location per site when the vCenters are at more than one site.</summary>
        void ShowVcuIsoBoxes(List<(string vc, string host, string vm)> rows)
        {
            // A single site, including one where no name carries a code, uses the one shared ISO
            // box.
            var sites = VcuSites(rows); var per = sites.Count > 1;
            VcuIsoOne.Visibility = per ? Visibility.Collapsed : Visibility.Visible;
            VcuIsoSites.Visibility = per ? Visibility.Visible : Visibility.Collapsed;
            VcuIsoHint.Text = per ? $"The vCenters listed are at {sites.Count} sites, so each site needs the ISO on a datastore of its own: one location per site. Every ESXi host of that site's vCenters must see it." : "e.g. [SoftwareRepo] ISO/VMware-vCenter-Server-Appliance-8.0.3.01000-24305161-patch-FP.iso. Every ESXi host above must see it. A resume may leave it blank to reuse the stopped run's.";
            // The key is the joined site list, or "" when there is one site. Rebuilding only when
            // the key changes keeps the typed boxes from being recreated on every keystroke.
            var keys = per ? string.Join("|", sites) : "";
            if (keys == vcuSitesShown) return;                                     // same list of sites; keep what is typed
            vcuSitesShown = keys;
            // Typed paths are kept by site before the boxes are cleared, so a site still listed
            // after the change gets its path back.
            var kept = vcuSiteIso.ToDictionary(kv => kv.Key, kv => kv.Value.Text, StringComparer.OrdinalIgnoreCase);
            vcuSiteIso.Clear(); ((Panel)VcuIsoSites).Children.Clear();
            if (!per) return;
            foreach (var site in sites)
            {
                // The empty site code gets a descriptive label instead of "Site ".
                var label = site.Length > 0 ? "Site " + site.ToUpperInvariant() : "vCenters with no site code in their name";
                // The caption lists the short names of every vCenter at this site.
                var under = rows.Where(r => VcuSite(r.vc) == site).Select(r => ShortName(r.vc)).ToList();
                var first = rows.First(r => VcuSite(r.vc) == site).vc;             // the datastore is browsed through this site's first vCenter
                ((Panel)VcuIsoSites).Children.Add(new TextBlock { Text = label + "  ·  " + string.Join(", ", under), FontSize = 11.5, Foreground = App.B("Dim"), Margin = new Thickness(2, 6, 0, 3) });
                var row = new DockPanel();
                var browse = new Button { Content = "Browse datastore…", Style = (Style)FindResource("Btn"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 7, 14, 7) };
                DockPanel.SetDock(browse, Dock.Right);
                // A site that existed before the rebuild keeps its path; a new site starts blank.
                var box = new TextBox { MinHeight = 36, FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"), Text = kept.TryGetValue(site, out var old) ? old : "" };
                // The automation id uses "none" for the empty site code, so the id never ends in a
                // bare underscore.
                AutomationProperties.SetName(box, "ISO for " + label); AutomationProperties.SetAutomationId(box, "VcuIsoSite_" + (site.Length > 0 ? site : "none"));
                box.TextChanged += Inputs_Changed;
                // The box and the vCenter are captured per iteration, so each Browse button fills
                // its own site's box.
                browse.Click += (_, _) => PickIsoInto(box, first);
                row.Children.Add(browse); row.Children.Add(box);
                ((Panel)VcuIsoSites).Children.Add(row);
                vcuSiteIso[site] = box;
            }
        }
        string VcuCsv(List<(string vc, string host, string vm)> rows)
        {
            // With one site, the rows are joined as plain comma-separated values with no quoting,
            // which is why VcuProblem rejects commas and quotes.
            if (!VcuPerSite(rows)) return "VCenter,EsxiHost,VmName\n" + string.Join("\n", rows.Select(r => $"{r.vc},{r.host},{r.vm}"));
            // Per site, a fourth IsoPath column carries each row's site ISO, and the VmName field
            // is left empty; for example "vc1,esx1,,[ds] iso/x.iso".
            return "VCenter,EsxiHost,VmName,IsoPath\n" + string.Join("\n", rows.Select(r => $"{r.vc},{r.host},,{VcuIsoFor(r.vc, true)}"));
        }
        string VcuProblem(List<(string vc, string host, string vm)> rows)
        {
            // Checks stop at the first failure, so only one message is shown at a time.
            if (rows.Count == 0) return "Enter at least one vCenter and the ESXi host its VM runs on.";
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rows.Count; i++)
            {
                var (vc, host, vm) = rows[i];
                if (vc.Length == 0) return $"Row {i + 1}: enter the vCenter's name.";
                if (host.Length == 0) return $"Row {i + 1}: enter the ESXi host {vc}'s VM runs on.";
                // The CSV is built without quoting, so a comma or quote would shift or break the
                // columns.
                if ((vc + host + vm).IndexOfAny(new[] { ',', '"' }) >= 0) return $"Row {i + 1}: names cannot contain commas or quotes.";
                // The first failure wins: a row starting with "#" is refused here.
                if (vc.StartsWith("#")) return $"Row {i + 1}: a name cannot start with #.";
                // Duplicates are caught case-insensitively, so "VC1" and "vc1" count as the same
                // vCenter.
                if (!seen.Add(vc)) return $"{vc} is listed twice.";
            }
            var per = VcuPerSite(rows);
            foreach (var r in rows)
            {
                // Every row is checked; in the single-site case each row gets the same shared
                // path.
                var iso = VcuIsoFor(r.vc, per);
                if (iso.IndexOfAny(new[] { ',', '"' }) >= 0) return "An ISO path cannot contain commas or quotes.";
                if (per && iso.Length == 0) return "Enter the ISO location for " + (VcuSite(r.vc).Length > 0 ? "site " + VcuSite(r.vc).ToUpperInvariant() : "the vCenters with no site code in their name") + ".";
            }
            // A single-site resume may leave the ISO blank, and a new single-site run may not. A
            // per-site list always needs every site's path, even on resume.
            if (!(VcuResume.IsChecked ?? false) && !per && VcuIso.Text.Trim().Length == 0) return "Enter the datastore path of the patch ISO.";
            return null;
        }

        /// <summary>The prerequisite for an upgrade: the last dry run must have run and passed, for these vCenters, recently.</summary>
        string VcuDryRunState(List<(string vc, string host, string vm)> rows, out bool ok)
        {
            // ok is set false first, so every early return, and the catch below, reports not
            // passed.
            ok = false;
            try
            {
                if (rows.Count == 0 || rows[0].vc.Length == 0) return "Enter the vCenters first.";
                // The record is looked up by the first row's short name in the chosen log folder,
                // or in the default one when the box is blank.
                var log = Path.Combine(VcuLogFolder.Text.Trim().Length > 0 ? VcuLogFolder.Text.Trim() : VcuDefaultLogFolder, "dryrun-" + ShortName(rows[0].vc) + ".json");
                if (!File.Exists(log)) return "None has passed for these vCenters in this log folder yet. Run the dry run first.";
                using var doc = JsonDocument.Parse(File.ReadAllText(log));
                var r = doc.RootElement;
                // A missing property reads as "", so a record without a hash never matches.
                var sha = r.TryGetProperty("CsvSha256", out var s) ? s.GetString() ?? "" : "";
                var iso = r.TryGetProperty("IsoPath", out var i) ? i.GetString() ?? "" : "";
                // The time is parsed invariantly, keeping its kind, then shown in local time. A
                // missing or unreadable time gives DateTime.MinValue, which always fails the
                // 24-hour test below.
                var time = r.TryGetProperty("Time", out var t) && DateTime.TryParse(t.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var tv) ? tv.ToLocalTime() : DateTime.MinValue;
                // The hash is taken over the CSV as it would be sent now. Any change to names,
                // order or per-site ISO paths therefore asks for a new dry run.
                if (!string.Equals(sha, CsvSha(VcuCsv(rows)), StringComparison.OrdinalIgnoreCase)) return "The last passing dry run was for a different list of vCenters. Run the dry run again.";
                // For example, a record from 25 hours ago fails, and one from 23 hours ago passes.
                if ((DateTime.Now - time).TotalHours > 24) return $"The last passing dry run was at {time:dd MMM HH:mm}, more than 24 hours ago. Run it again.";
                ok = true;
                return $"Passed at {time:dd MMM HH:mm} for this list, with ISO {iso}. The script checks the ISO matches too.";
            }
            catch (Exception ex) { return "The dry-run record could not be read: " + ex.Message; }
        }

        // The script's own hash of the list it was given: LF endings, no trailing blanks, no final newline.
        static string CsvSha(string text)
        {
            // CRLF and lone CR become LF, and trailing spaces are trimmed from each line, so "a,b
            // \r\nc\r\n" becomes "a,b" and "c".
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Select(l => l.TrimEnd());
            // Blank lines at the start and end are removed, so the text above hashes as "a,b\nc".
            var body = string.Join("\n", lines).Trim('\n');
            // ToHexString gives upper-case hex, which is why the comparison above ignores case.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        }

        bool VcuOnce => false;
        /// <summary>Minutes written as hours and minutes.</summary>
        static string Span(int minutes) { return minutes >= 60 ? (minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min") : $"{minutes} min"; }
        /// <summary>
        /// The estimates are n×55 minutes, and 20+n×35 minutes with the snapshot taken once. For
        /// n=3 that is 165 minutes ("2 h 45 min") and 125 minutes ("2 h 5 min").
        /// </summary>
        static string VcuWayWords(int n, bool once)
        {
            var longWay = Span(n * 55);
            var shortWay = Span(20 + n * 35);
            return !once
                ? $"As it has always been: all {n} vCenters are shut down together, snapshotted and powered on again before each one is upgraded, so every vCenter has a snapshot from just before its own upgrade. The SSO domain is down {n} times. Rough guide: about {longWay}; with the snapshot taken once it is about {shortWay}."
                : $"All {n} vCenters are shut down together and snapshotted once, before the first is upgraded. After that each is upgraded in turn with no shutdown before it. Every vCenter must still have its services started, and replication must be healthy, before the next one starts. The SSO domain is down once. The only way back is that one snapshot: reverting all {n} to it undoes every upgrade the run has made. An upgrade this way needs the approval password. Rough guide: about {shortWay}, against about {longWay} with a snapshot before every vCenter.";
        }
        /// <summary>
        /// This looks for a line declaring a [switch] $SnapshotOnce parameter in the script. An I/O
        /// or access error counts as absent; any other exception is not caught here.
        /// </summary>
        static bool ScriptHasSnapshotOnce(string script) { try { return Regex.IsMatch(File.ReadAllText(script), @"^[ \t]*\[switch\][ \t]*\$SnapshotOnce\b", RegexOptions.IgnoreCase | RegexOptions.Multiline); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; } }

        /// <summary>Why the group-snapshot-once way cannot be started without it, or null when it may go ahead.
        /// A typed approver name must sign in as a member of the approvers group; with no name, the approval
        /// password set on this computer is checked.</summary>
        string VcuApprovalProblem(Dictionary<string, string> ps)
        {
            // It is cleared first, so a name from an earlier successful check cannot carry over to
            // this one.
            vcuApprovedBy = "";
            // Only a live run with SnapshotOnce needs approval; a dry run or the default way
            // returns null.
            if (!ps.ContainsKey("SnapshotOnce") || ps.ContainsKey("DryRun")) return null;
            var approver = VcuApprover.Text.Trim();
            var roster = ApproverSignIn.Read();
            if (approver.Length > 0)
            {
                using var pw = VcuApproval.SecurePassword;
                // With a typed account, only the group sign-in is tried, and the approval password
                // on this computer is not consulted.
                if (ApproverSignIn.Check(approver, pw, Approval.ApproverGroup(), out var who, out var why))
                { vcuApprovedBy = who; return null; }
                return why;
            }
            var state = Approval.Read();
            // The message depends on whether approver sign-in could be used instead: either it
            // asks for an account, or it gives both reasons and points to the default way.
            if (!state.Usable) return roster.Usable ? "Type an approver's account name and its password. An upgrade with the group snapshot taken once, at the start, cannot be started without it."
                : (roster.Why + " " + state.Why + " Until then, choose Before every vCenter.");
            // Each read of SecurePassword is disposed by its using.
            using var secure = VcuApproval.SecurePassword;
            if (secure.Length == 0) return (roster.Usable ? "Type an approver's account name and its password, or leave the account empty and type the approval password set on this computer." : "Type the approval password.") + " An upgrade with the group snapshot taken once, at the start, cannot be started without it.";
            // On failure, Approval.Check supplies the reason shown.
            return Approval.Check(secure, out var detail) ? null : detail;
        }
        /// <summary>
        /// Only the length is read, so the password is never held as a plain string.
        /// </summary>
        bool VcuApprovalTyped { get { using var s = VcuApproval.SecurePassword; return s.Length > 0; } }
        /// <summary>
        /// An empty vcuApprovedBy means approval came from the local password, which matches the
        /// two success paths in VcuApprovalProblem.
        /// </summary>
        string VcuApprovedWords => vcuApprovedBy.Length > 0
            ? $"approved by {vcuApprovedBy}, who signed in as a member of the approvers group '{Approval.ApproverGroup()}'"
            : "the approval password set on this computer was typed and accepted";

        /// <summary>The board's footnote says how often the vCenters are shut down; a run with the group snapshot
        /// taken once also gets a note.</summary>
        void VcuWayNotes(Dictionary<string, string> ps, bool live)
        {
            // The footnote is set on every call; the model note below is only added for
            // SnapshotOnce.
            var snapshotOnce = ps.ContainsKey("SnapshotOnce");
            BoardFoot.Text = "The numbers above are how many vCenters are at each step now. " + (snapshotOnce
                ? "Every vCenter is shut down once, at the start, for the group snapshot; the tile says so."
                : "In each round every vCenter is shut down for the group snapshot; the tile says so.");
            // With no model, or with the default way, there is no note to add.
            if (model == null || !snapshotOnce) return;
            model.Note(live
                ? "Group snapshot: once, at the start (-SnapshotOnce). Approval: " + VcuApprovedWords + ". After that snapshot each vCenter is upgraded in turn with no shutdown before it; before each next one, every vCenter must have its services started and replication healthy."
                : "Group snapshot: once, at the start (-SnapshotOnce). This dry run shows the order of steps for that way. An upgrade that way needs an approver's sign-in or the approval password.", "you");
        }

        void ShowVcuState()
        {
            var livePanel = VcuLivePanel; var hidden = Visibility.Collapsed;
            // The way, approval and live panels are hidden together; the radio and checkbox resets
            // below put the page back to its defaults.
            VcuWayPanel.Visibility = VcuApprovalPanel.Visibility = livePanel.Visibility = hidden;
            if (!(VcuEveryRadio.IsChecked ?? false)) VcuEveryRadio.IsChecked = true;              // the default way
            if (!(VcuAskCreds.IsChecked ?? false)) VcuAskCreds.IsChecked = true;                  // the credentials come from this tool's sign-in
            if (VcuFresh.IsChecked ?? false) VcuNew.IsChecked = true;   // a run cannot start over a stopped upgrade; resuming one is the only way on from it
            if (VcuApprovalTyped) VcuApproval.Clear();          // only when one was typed
            if (VcuApprover.Text.Length > 0) VcuApprover.Clear();                                 // only when one was typed
            // The ISO boxes are rebuilt from the current rows, so their layout matches the list
            // when the page is shown.
            var rows = VcuList();
            ShowVcuIsoBoxes(rows);
            VcuCredHint.Text = "When it starts, three sign-ins are asked for in this tool's sign-in box: ESXi root, appliance root and SSO administrator. The user names are filled in and can be changed there. Nothing is saved.";
            VcuStateHint.Text = (VcuResume.IsChecked ?? false)
                ? "Carries on a run that stopped, from the vCenter it stopped at, using the state file in the log folder. Use the same vCenters."
                : "A new upgrade. If an upgrade of these vCenters stopped part way and is still on record in the log folder, choose Resume: a new one is not started over it.";
        }
        (Dictionary<string, string> ps, string problem) VcuParams(bool live)
        {
            // On any problem the dictionary is null and the message is returned; on success the
            // message is "", not null.
            var rows = VcuList(); var bad = VcuProblem(rows); if (bad != null) return (null, bad);
            var log = VcuLogFolder.Text.Trim().Length > 0 ? VcuLogFolder.Text.Trim() : VcuDefaultLogFolder;
            var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["VCenterCsvText"] = VcuCsv(rows) };
            // The ISO parameter is the first row's path; in the per-site case each row's own path
            // also travels in the CSV.
            var iso = VcuIsoFor(rows[0].vc, VcuPerSite(rows));
            if (iso.Length > 0) ps["IsoPath"] = iso;
            if (VcuLogFolder.Text.Trim().Length > 0) ps["LogFolder"] = VcuLogFolder.Text.Trim();
            if (VcuResume.IsChecked ?? false) ps["Resume"] = "true";
            // A stopped run is recognised by the state file named after the first row's short name
            // in the log folder.
            var stopped = File.Exists(Path.Combine(log, "upgrade-state-" + ShortName(rows[0].vc) + ".json"));
            // These two refusals apply only to a live run. A dry run goes ahead whether or not a
            // stopped run is on record.
            if (live && !(VcuResume.IsChecked ?? false) && stopped) return (null, "An upgrade of these vCenters stopped part way and is on record in this log folder. Choose Resume a stopped run to carry it on from where it stopped. (Resume carries the upgrade on: it shuts the vCenters down for the next snapshot. To give the stopped upgrade up instead, take its file upgrade-state-" + ShortName(rows[0].vc) + ".json out of the log folder; a new upgrade can then be started.)");
            if (live && (VcuResume.IsChecked ?? false) && !stopped) return (null, "There is no stopped upgrade of these vCenters on record in this log folder, so there is nothing to resume. Choose New.");
            ps["SshClient"] = "Plink";
            // Surrounding quotes are stripped, so a path pasted with quotes is still found.
            var plink = VcuPlinkPath.Text.Trim().Trim('"');
            if (plink.Length > 0 && !File.Exists(plink)) return (null, "There is no plink.exe at " + plink + ". Browse to it, or leave the box blank for the script to find it.");
            if (plink.Length > 0) ps["PlinkPath"] = plink;
            if (VcuStrict.IsChecked ?? false) ps["StrictCertificates"] = "true";
            if (!live) ps["DryRun"] = "true";
            else
            {
                // A resume skips the dry-run test; a new live upgrade needs a passing dry run for
                // this exact CSV from the last 24 hours.
                if (!(VcuResume.IsChecked ?? false)) { var why = VcuDryRunState(rows, out var ok); if (!ok) return (null, "The dry run must complete successfully before an upgrade can start: it is the prerequisite. " + why); }
                // The first vCenter's short name is passed for confirmation.
                ps["ConfirmVCenter"] = ShortName(rows[0].vc);
                ps["SshFinalState"] = "Disable";
            }
            // After "@cred:", each credential value holds a user name and a label separated by
            // "|"; the VcuCredHint text says the user names are filled in and can be changed in
            // the sign-in box.
            ps["EsxiCredential"] = "@cred:root|ESXi root, for the hosts the vCenter VMs run on";
            ps["VCenterRootCredential"] = "@cred:root|vCenter appliance root";
            ps["SsoCredential"] = "@cred:administrator@vsphere.local|SSO administrator";
            return (ps, "");
        }
    }
}
