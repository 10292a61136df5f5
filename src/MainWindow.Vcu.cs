/*
 * Starts a vCenter upgrade from the upgrade screen. It builds the script parameters from the
 * inputs and shows any problem instead of starting. A live run with a single group snapshot first
 * checks the approval. Every live run then asks for a last confirmation that describes the
 * snapshot plan. A dry run skips both steps and starts at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordatra.Engine;
using Dordatra.Model;
using DordatraColor = System.Windows.Media.Color;
using DordatraTextBox = System.Windows.Controls.TextBox;
using DordatraButton = System.Windows.Controls.Button;
using DordatraComboBox = System.Windows.Controls.ComboBox;
using MouseCursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Dordatra
{
    public partial class MainWindow
    {
        // -------- vCenter Upgrade ------------------------------------------

        private void StartVcu(bool live)
        {
            // VcuParams returns a null dictionary with a reason when the inputs cannot make a run;
            // the reason is shown and nothing starts.
            var (p, problem) = VcuParams(live);
            if (p == null)
            {
                MessageBox.Show(this, problem, "CalveDor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var rows = VcuList();
            // The SnapshotOnce parameter marks the single group snapshot mode, which is the only
            // mode that needs approval.
            bool snap = p.ContainsKey("SnapshotOnce");

            if (live)
            {
                if (snap)
                {
                    // Checking approval can take a while, so a wait cursor is shown. The finally
                    // block restores the cursor even if the check throws.
                    Mouse.OverrideCursor = Cursors.Wait;
                    string problem2;
                    try { problem2 = VcuApprovalProblem(p); }
                    finally { Mouse.OverrideCursor = null; }
                    if (problem2 != null)
                    {
                        // After a failed approval the typed password is wiped before the message
                        // is shown.
                        VcuApproval.Clear();
                        MessageBox.Show(this, problem2, "Approval",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Focus goes to the approver box if it is enabled and empty, and otherwise
                        // to the approval box, so the user lands on what needs typing.
                        if (VcuApprover.IsEnabled && VcuApprover.Text.Trim().Length == 0)
                            VcuApprover.Focus();
                        else if (VcuApproval.IsEnabled)
                            VcuApproval.Focus();
                        return;
                    }
                }
                // Numbers the vCenters from 1 in upgrade order, e.g. "  1. vc-a" then "  2. vc-b".
                string list = string.Join("\n", rows.Select((r, i) => $"  {i + 1}. {r.vc}"));
                // The presence of a Resume parameter switches the prompt to resume wording.
                bool hasGroup = p.ContainsKey("Resume");
                // The text has three cases: snapshot once, a group snapshot before each vCenter
                // for two or more, or a single vCenter's own snapshot.
                string once = snap
                    ? $"GROUP SNAPSHOT ONCE, AT THE START ({VcuApprovedWords}).\n"
                      + (hasGroup
                        ? $"A resume takes no new snapshot while the stopped run's group snapshot is still on every vCenter; if it is not, all {rows.Count} are shut down together once for a fresh one."
                        : $"All {rows.Count} vCenters are shut down together once for one offline snapshot; the SSO domain is down meanwhile.")
                      + " After that each vCenter is upgraded in turn with NO shutdown "
                      + "and NO snapshot before it. Before each next vCenter, every vCenter must have its "
                      + "services started and replication healthy.\n\n"
                      + $"The only way back is that one snapshot: reverting all {rows.Count} vCenters to it undoes every upgrade this run has made."
                    : rows.Count > 1
                      ? $"GROUP SNAPSHOT BEFORE EVERY VCENTER.\nEach round shuts down ALL {rows.Count} vCenters together for an offline snapshot; the SSO domain is down meanwhile."
                      : "The vCenter is shut down for an offline snapshot before it is upgraded.";
                string text = (hasGroup ? "RESUME the stopped upgrade of:\n\n" : "UPGRADE these vCenters, one per round:\n\n")
                    + list + "\n\n" + once + "\n\n"
                    + "SSH is turned on for the run and off on every vCenter once all are upgraded.\n\n"
                    + "If a round fails, the upgrade does not end: it waits for you. Retry tries that vCenter again; Cancel ends the upgrade and asks whether to roll ALL vCenters back to the first snapshot of this upgrade.\n\n"
                    + "Start?";
                // No is the default button, so pressing Enter cancels.
                bool start = MessageBox.Show(this, text, "vCenter upgrade", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
                // The approval password is cleared whether the user confirms or not.
                VcuApproval.Clear();
                if (!start) return;
            }

            // The vCenter names are passed as both the vCenter list and the node list. The log
            // folder comes from the parameters when set, and from the default otherwise.
            StartRun(new RunChoices
            {
                VCenters = rows.Select(r => r.vc).ToList(),
                Nodes    = rows.Select(r => r.vc).ToList(),
                Live = live,
                LogFolder = p.TryGetValue("LogFolder", out var f) ? f : VcuDefaultLogFolder,
            }, p);
            // Called only after StartRun, and for dry runs as well as live ones.
            VcuWayNotes(p, live);
        }

    }
}
