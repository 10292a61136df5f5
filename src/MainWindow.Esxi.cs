/*
 * Handles the Autodeploy screen's choice between two jobs and turns its inputs into script
 * parameters. A rules job updates named Autodeploy rules, and a hosts job changes host image
 * associations for one cluster or for every host. AdJob_Changed runs when the job option changes:
 * it swaps the panels and labels through ShowAdJob, then refreshes the script line and the start
 * band. AdParams checks the boxes for the chosen job and returns one of two results. On success it
 * gives a parameter dictionary and a short summary. On failure it gives a null dictionary and a
 * reason the user can read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordatra.Engine;
using Dordatra.Model;
using DordatraColor = System.Windows.Media.Color;
using DordatraTextBox = System.Windows.Controls.TextBox;
using DordatraButton = System.Windows.Controls.Button;
using DordatraOption = System.Windows.Controls.RadioButton;
using MouseCursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Dordatra
{
    public partial class MainWindow
    {
        /// <summary>
        /// True only for the Autodeploy tool; when false, AdJob and AdHosts always read as the
        /// rules job.
        /// </summary>
        private bool Ad => tool.Kind == ToolKind.AutoDeploy;
        // Which job an Autodeploy run does. Rules is the default.
        private string AdJob => Ad && AdHostsRadio?.IsChecked == true ? "hosts" : "rules";
        private bool AdHosts => AdJob == "hosts";

        /// <summary>
        /// Fires from the job radio buttons, which can raise Checked while the XAML is still
        /// loading.
        /// </summary>
        private void AdJob_Changed(object sender, RoutedEventArgs e)
        {
            // During initialization the named panels and buttons can still be null, so the handler
            // does nothing until they exist.
            if (!IsInitialized || AdRulesPanel == null || StartBandButton == null) return;
            // ShowAdJob runs first so the panels and labels already match the job when the script
            // line and the start band text are rebuilt.
            ShowAdJob();
            if (Ad) ShowScript();
            ShowStartBand();
        }

        /// <summary>Swap the rule name box and the host targeting card, and say in plain words what
        /// the chosen job will change.</summary>
        private void ShowAdJob()
        {
            AdRulesPanel.Visibility = AdHosts ? Visibility.Collapsed : Visibility.Visible;
            AdHostsPanel.Visibility = AdHosts ? Visibility.Visible : Visibility.Collapsed;
            AdJobHint.Text = AdHosts
                ? "Set-BulkVMHostAutoDeployImage: changes the image each deployed host is associated with. Usually done after the rules."
                : "Set-AutoDeployRuleImage: points each rule at the new image. Copy-DeployRule makes a new active revision; the old one stays, inactive.";

            // The screen is not about patching hosts when the job is changing the rules, so
            // every ESXi-shaped label is swapped with it.
            string thing = AdHosts ? "hosts" : "rules";
            BoardHeader.Text = AdHosts ? "THE HOSTS" : "THE RULES";
            BoardFoot.Text = "The numbers above are how many " + thing + " are at each step now. The marks on a tile are those same steps.";
            StripThing.Text = AdHosts ? "The hosts" : "The rules";
            StripWhat.Text = "  in the order they are done";
            CDoneLabel.Text = "on the image";                // rules and hosts are both "on the image"
            GroupCount.DoneWords = "on the image";
            BoardEmpty.Text = "Nothing here yet. Each of the " + thing + " shows up as the script reads it.";
        }

        /// <summary>
        /// Splits on commas and line breaks, trims each name and drops blanks and repeats. For
        /// example "r1, r2\nr1" gives two names, r1 and r2.
        /// </summary>
        private static List<string> AdRuleNames(string text) =>
            text.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => x.Length > 0).Distinct().ToList();

        /// <summary>The script parameters and the plain-English summary for a job, or why they
        /// cannot be built. The image profile name must be one exact name, without commas or
        /// wildcards.</summary>
        private (Dictionary<string, string> p, string why, string summary) AdParams(string vc, bool apply)
        {
            // The image profile name is read here but checked only after the target, so a missing
            // cluster or rule is reported before a missing image.
            string urls = AdImageBox.Text.Trim();
            // Keys match whatever their case, so a later lookup such as "location" still finds
            // "Location".
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["VCenter"] = vc };
            string summary;
            if (AdHosts)
            {
                string cl = AdClusterBox.Text.Trim();
                // When Every host is ticked, whatever is in the cluster box is ignored;
                // Inputs_Changed also greys that box out.
                if (AdAllHosts.IsChecked == true)
                {
                    p["AllHosts"] = "true";
                    summary = "All hosts";
                }
                else if (cl.Length == 0)
                    return (null, "Enter the cluster, or tick Every host in this vCenter.", "");
                else if (cl.IndexOfAny(new[] { ',', '*', '?', '[', ']' }) >= 0)
                    return (null, "Enter one exact cluster name, without commas or wildcards.", "");
                else
                {
                    p["Location"] = cl;
                    summary = cl;
                }
                // The certificate flag is added only for the hosts job; the rules job never sends
                // it.
                if (AdIgnoreCert.IsChecked == true) p["IgnoreInvalidCertificate"] = "true";
            }
            else
            {
                var names = AdRuleNames(AdRulesBox.Text);
                if (names.Count == 0) return (null, "Enter at least one Autodeploy rule name.", "");
                // The cleaned names are joined back into one comma-separated value, e.g. "r1,r2".
                p["DeployRules"] = string.Join(",", names);
                // One rule is shown by its name; three rules give the summary "3 rules".
                summary = names.Count == 1 ? names[0] : names.Count + " rules";
            }
            if (urls.Length == 0) return (null, "Enter the image profile name.", "");
            if (urls.IndexOfAny(new[] { ',', '*', '?', '[', ']' }) >= 0)
                return (null, "Enter one exact image profile name, without commas or wildcards.", "");
            p["ImageProfileName"] = urls;
            // Without Apply the script runs as a preview, so a dry run sends the same parameters
            // minus this one.
            if (apply) p["Apply"] = "true";
            return (p, "", summary);
        }
    }
}
