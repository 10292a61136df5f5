/*
 * Installs update packages and reads vCenter lists for the main window. An update ZIP is checked
 * first: it needs a marker file with VERSION beside it, and a MANIFEST.json whose schema and
 * version match. Its version is compared with the installed one, the PowerShell updater script is
 * started with this process id, and the window closes so the script can replace files once the
 * process has exited. The lookup handlers get an account once, either from a configured lookup
 * credential or from a sign-in kept in `remembered`, then run Lookup.Run and copy the names the
 * user picks into the form's text boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    // --- Installing an update package ----------------------------------------
    // The update is applied by tools\Install-Update.ps1, which waits for this
    // process to exit first (it cannot replace the executable in use).

    private static string InstallRoot => AppContext.BaseDirectory.TrimEnd('\\');

    private static string InstalledVersion()
    {
        try { return File.ReadAllText(Path.Combine(InstallRoot, "VERSION")).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var version = typeof(MainWindow).Assembly.GetName().Version;
            return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>Whether a run is still active (one that has already ended is over).</summary>
    private bool RunActive => (run is not null || group is not null) && !finished;

    // The status bar's version text, and whether installing is allowed: never
    // while a run is active, since the updater closes this process first.
    private void ShowVersion()
    {
        // The version is read from disk again each time this runs, so a re-applied VERSION file
        // shows up on the next call.
        VersionText.Text = "v" + InstalledVersion();
        InstallUpdateButton.IsEnabled = !RunActive;
    }

    /// <summary>
    /// Files is the length of the manifest's "files" array, or 0 when that property is missing or
    /// not an array. It is only shown in the confirmation question.
    /// </summary>
    private sealed record PackageInfo(string Version, int Files);

    /// <summary>
    /// Backslashes in entry names are turned into forward slashes, and every name comparison
    /// ignores case. This way a package zipped with either separator style resolves the same.
    /// </summary>
    private static PackageInfo InspectPackage(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entry is only called for names already found in `names`, so First always finds a match.
        ZipArchiveEntry Entry(string name) => zip.Entries.First(e => e.FullName.Replace('\\', '/').Equals(name, StringComparison.OrdinalIgnoreCase));
        // Each entry that is the marker file or ends in "/marker" gives its folder prefix. For
        // example "pkg/marker" gives "pkg/", and a marker at the root gives "". Only prefixes with
        // a VERSION file beside them are kept, and the shortest one wins. So with markers in both
        // "pkg/" and "pkg/sub/", the outer folder is the package root.
        var rootDir = names.Where(n => n.Equals(PackageMarker, StringComparison.OrdinalIgnoreCase)
                                       || n.EndsWith("/" + PackageMarker, StringComparison.OrdinalIgnoreCase))
                           .Select(n => n[..^PackageMarker.Length]).Where(d => names.Contains(d + "VERSION"))
                           .OrderBy(d => d.Length).FirstOrDefault();
        if (rootDir is null)
            throw new InvalidDataException($"This ZIP is not a JALVIVIK Midrange Patching Tool package (no folder with {PackageMarker} and VERSION).");
        // Without a manifest the package cannot be verified, so it is refused even when the marker
        // and VERSION are present.
        if (!names.Contains(rootDir + "MANIFEST.json"))
            throw new InvalidDataException("This ZIP has no MANIFEST.json, so it cannot be verified. Packages are built with tools\\Build-Package.ps1.");
        string version;
        // The trimmed VERSION text is the version reported for the package. The manifest's
        // "version" must equal it exactly, case included.
        using (var s = new StreamReader(Entry(rootDir + "VERSION").Open())) version = s.ReadToEnd().Trim();
        using (var stream = Entry(rootDir + "MANIFEST.json").Open())
        using (var doc = JsonDocument.Parse(stream))
        {
            var m = doc.RootElement;
            // The schema must equal ManifestSchema exactly; a missing "schema" property counts as
            // unsupported.
            if (!m.TryGetProperty("schema", out var sch) || sch.GetString() != ManifestSchema)
                throw new InvalidDataException("MANIFEST.json has an unsupported schema.");
            if (!m.TryGetProperty("version", out var mv) || mv.GetString() != version)
                throw new InvalidDataException("MANIFEST.json version does not match VERSION (" + version + ").");
            int files = m.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.GetArrayLength() : 0;
            return new PackageInfo(version, files);
        }
    }

    private void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The run state is checked again here instead of relying only on the button's enabled
        // state. The updater closes this process, which would cut off an active run.
        if (RunActive)
        {
            MessageBox.Show(this, "A run is in progress. Let it finish (or exit it safely) before installing an update.", "Install update", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new OpenFileDialog { Title = "Install JALVIVIK Midrange Patching Tool update", Filter = "JALVIVIK Midrange Patching Tool package (*.zip)|*.zip", CheckFileExists = true };
        if (dlg.ShowDialog(this) != true) return;
        PackageInfo p;
        // Only the listed exception types become an error box. Any other type passes on to the
        // caller.
        try { p = InspectPackage(dlg.FileName); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Not a JALVIVIK Midrange Patching Tool update", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Refuse an older package; the installed version itself may be re-applied.
        string installed = InstalledVersion();
        // When both strings parse as System.Version, the parts compare numerically, so 1.10.0
        // counts as newer than 1.9.2. Otherwise the strings are compared ordinally. For example
        // "1.2.0-beta" fails to parse, and against "1.2.0" it sorts after, so it is accepted.
        int cmp = Version.TryParse(p.Version, out var pv) && Version.TryParse(installed, out var iv)
                  ? pv.CompareTo(iv) : string.CompareOrdinal(p.Version, installed);
        // Only an older package is refused. An equal version falls through and is offered as a
        // re-apply.
        if (cmp < 0)
        {
            MessageBox.Show(this, $"The package is version {p.Version}, older than the installed version {installed}.\n\nNothing was changed.", "Older package", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string updater = Path.Combine(InstallRoot, "tools", "Install-Update.ps1");
        string powershell = ScriptRun.WindowsPowerShell;
        // Both the updater script and Windows PowerShell must exist before the user is asked. The
        // message names the updater when both are missing.
        if (!File.Exists(updater) || !File.Exists(powershell))
        {
            MessageBox.Show(this, !File.Exists(updater) ? "tools\\Install-Update.ps1 is missing from this installation. Unzip the package over it by hand instead." : "Windows PowerShell was not found.",
                "Cannot install update", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        string sametext = cmp == 0 ? " (same version, re-apply)" : "";
        string question = $"Installed version: {installed}\nPackage version: {p.Version}{sametext}\n{p.Files} files\n\n"
            + "The tool will close. The package is checked file by file, anything it replaces is backed up under output\\updates, the update is applied and the tool reopens.\n\n"
            + "Not touched: your saved settings (toolkit.json), output and logs. A script in the scripts folder that was changed on this site is kept as it is.\n\nInstall now?";
        // The question defaults to No, so pressing Enter does not start an install.
        if (MessageBox.Show(this, question, "Install update", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // The updater runs under Windows PowerShell without a window. The
            // PowerShell 7 module folders are taken out of PSModulePath, since this
            // process may have been started from pwsh.
            var logs = Path.Combine(InstallRoot, "output");
            // The output folder is the updater's working directory, so it is created first. A
            // missing working directory would make the start fail.
            Directory.CreateDirectory(logs);
            // UseShellExecute must be false for the Environment changes below to reach the child
            // process.
            var psi = new ProcessStartInfo(powershell) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = logs };
            // ArgumentList quotes each argument on its own, so package and install paths with
            // spaces stay intact. WaitPid is this process id, formatted with invariant digits.
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", updater,
                                      "-Package", dlg.FileName, "-InstallRoot", InstallRoot, "-WaitPid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                psi.ArgumentList.Add(a);
            // The inherited PSModulePath is the starting point. A missing or null value is treated
            // as empty.
            string modulepath = psi.Environment.TryGetValue("PSModulePath", out var pm) ? pm ?? "" : "";
            // Entries ending in a PowerShell 7 Modules folder are dropped. That means folders like
            // "...\PowerShell\7\Modules" or "...\PowerShell\7-preview\Modules\", with or without a
            // trailing slash. Other entries keep their order, and empty pieces from doubled
            // separators are removed.
            psi.Environment["PSModulePath"] = string.Join(";", modulepath.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(path => !Regex.IsMatch(path, @"\\PowerShell\\7[^\\]*\\Modules\\?$", RegexOptions.IgnoreCase)));
            // Process.Start does not wait for the updater. The script itself waits for this
            // process id to exit.
            Process.Start(psi);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The update could not start: " + ex.Message + "\n\nThe tool stays open; nothing was changed.", "Cannot install update", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The window closes only after the updater started. If the start failed, the handler
        // returned above and the tool stays open.
        Close();
    }

    private void DismissUpdateBanner_Click(object sender, RoutedEventArgs e)
    {
        // This only hides the banner in the current window; nothing here records that it was
        // dismissed.
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>Up to three remembered accounts that fit this prompt: the same
    /// wording, the same server, the same role, or another ESXi root prompt.</summary>
    private List<(string Label, SignIn Value)> Offers(string message, string server, string role)
    {
        // Each remembered entry gets at most one label, from the first rule below that fits.
        // Entries are visited in the order of `remembered`.
        var offers = new List<(string Label, SignIn Value)>();
        foreach (var r in remembered)
        {
            // The rules are tried in this order: the same prompt text, then the same server or the
            // server named in the prompt, then an ESXi root or SSO role match, then another ESXi
            // root prompt. In the last case the label takes the first quoted name from the earlier
            // prompt. For example, "ESXi root for 'North'" gives "typed for North", or "another
            // cluster" when there is no quoted name.
            string? label =
                r.Message.Length > 0 && r.Message == message ? "typed for this earlier" :
                r.Server.Length > 0 && (r.Server.Equals(server, StringComparison.OrdinalIgnoreCase)
                                        || message.Contains(r.Server, StringComparison.OrdinalIgnoreCase)) ? "typed for " + r.Server :
                r.Role == "esxi" && (role == "esxi" || message.StartsWith("ESXi root", StringComparison.OrdinalIgnoreCase)) ? "typed for " + r.Server :
                r.Role == "sso" && (role == "sso" || message.StartsWith("SSO administrator", StringComparison.OrdinalIgnoreCase)) ? "typed for " + r.Server :
                r.Message.StartsWith("ESXi root", StringComparison.OrdinalIgnoreCase) && message.StartsWith("ESXi root", StringComparison.OrdinalIgnoreCase) ? "typed for " + (Regex.Match(r.Message, @"'([^']+)'") is { Success: true } m ? m.Groups[1].Value : "another cluster") :
                null;
            // An account already offered under an earlier label is skipped (compared with ==), so
            // the first label it matched is the one kept.
            if (label is not null && !offers.Any(x => x.Value == r.Value)) offers.Add((label, r.Value));
        }
        // The whole list is scanned before the cut, so the three kept are the first three matches
        // in `remembered` order.
        return offers.Take(3).ToList();
    }

    /// <summary>Which PowerShell the lookups run under: pwsh when chosen,
    /// otherwise Windows PowerShell.</summary>
    private string LookupEngine => UsePwsh ? ScriptRun.Pwsh() : ScriptRun.WindowsPowerShell;

    /// <summary>The account to read one list under. A choice remembered from an
    /// earlier window is reused without asking; otherwise ask once and remember it.</summary>
    private SignIn? LookupSignIn(Window owner, string server, string role, string what, string user)
    {
        // Reuse depends only on role and server, with server compared ignoring case. The prompt
        // wording plays no part here.
        var known = remembered.FirstOrDefault(r => r.Role == role && r.Server.Equals(server, StringComparison.OrdinalIgnoreCase));
        if (known is not null) return known.Value;
        // The dialog is offered remembered accounts for the same server or role; the empty message
        // means no prompt wording is matched.
        var dlg = new SignInDialog(owner, "this tool, to read the list. Nothing is changed.", what, user, Offers("", server, role), "", "");
        if (dlg.ShowDialog() != true || dlg.Result is null) return null;
        // The account is stored with an empty message, so the next lookup for this role and server
        // finds it at the top of this method and asks nothing.
        Remember("", server, role, dlg.Result);
        return dlg.Result;
    }

    /// <summary>Asks once for the account to read under, reads the list, and lets the
    /// user pick from it. Returns an empty list when they cancel.</summary>
    private List<LookupRow> Pick(string title, string what, string kind, string server, string role, string signInWhat, string user, bool multi)
    {
        // PickDialog calls this delegate with its own window as owner, the trust flag and a
        // cancellation token. Any sign-in window therefore opens over the pick dialog.
        var dlg = new PickDialog(this, title, what, "Read from " + server + ". Nothing there is changed.", multi, async (o, trust, token) =>
        {
            // With a lookup credential configured, no account window is shown.
            if (settings.LookupCredential.Length > 0)
            {
                // Multi-line server text becomes a comma list with entries trimmed and blank lines
                // dropped, so "vc1\n vc2 \n" gives "vc1,vc2".
                string servers = server.Length == 0 ? "" : string.Join(",", server.Split('\n',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                return await Lookup.Run(LookupEngine, kind, servers, null, trust,
                    settings.LookupModules, settings.LookupCredential, token);
            }
            // Without a lookup credential, the account comes from LookupSignIn, which may reuse a
            // remembered one or ask. A cancelled sign-in becomes a failed result instead of an
            // exception.
            var s = LookupSignIn(o, server, role, signInWhat, user);
            if (s is null) return LookupResult.Fail("No sign-in was given.");
            return await Lookup.Run(LookupEngine, kind, server, s, trust, settings.LookupModules, "", token);
        });
        // The picked rows count only when the dialog returns true; a cancel gives an empty list,
        // which callers treat as "change nothing".
        return dlg.ShowDialog() == true ? dlg.Picked : new List<LookupRow>();
    }

    /// <summary>The vCenter the autodeploy lookups read from, or null (and a hint to
    /// type one) when the list is empty or has more than one line.</summary>
    private string? OneVCenter()
    {
        var all = VcLines();
        // The lookups need exactly one vCenter. Both zero and several lines give a hint and move
        // focus to the vCenter box.
        if (all.Count == 1) return all[0];
        MessageBox.Show(this, all.Count == 0 ? "Enter the vCenter first: the list is read from it." : "Enter one vCenter: the list is read from it.",
            "JALVIVIK Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
        VcBox.Focus(); return null;
    }

    // --- autodeploy -----------------------------------------------------

    private void PickRules_Click(object sender, RoutedEventArgs e)
    {
        var vc = OneVCenter();
        if (vc is null) return;
        // Rules allow several picks, written one name per line; a pick with no rows leaves the box
        // as it was.
        var picked = Pick("Autodeploy rules", "Which rules?", "rules", vc, "vc", "vCenter account for " + vc, "", multi: true);
        if (picked.Count > 0)
            AdRulesBox.Text = string.Join(Environment.NewLine, picked.Select(r => r.Name));
    }

    private void PickCluster_Click(object sender, RoutedEventArgs e)
    {
        var vc = OneVCenter();
        if (vc is null) return;
        var picked = Pick("Clusters", "Which cluster?", "clusters", vc, "vc", "vCenter account for " + vc, "", multi: false);
        // Picking a cluster clears the all-hosts choice, so the chosen cluster is the one that
        // applies.
        if (picked.Count > 0) { AdAllHosts.IsChecked = false; AdClusterBox.Text = picked[0].Name; }
    }

    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var vc = OneVCenter();
        if (vc is null) return;
        var picked = Pick("Image profiles", "Which image profile?", "images", vc, "vc", "vCenter account for " + vc, "", multi: false);
        if (picked.Count > 0) AdImageBox.Text = picked[0].Name;
    }

    // --- hosts --------------------------------------------------------------

    private void PickIso_Click(object sender, RoutedEventArgs e)
    {
        // The ISO is read from the first upgrade row that has a vCenter; later rows are not used
        // here.
        string patched = VcuList().Select(r => r.vc).FirstOrDefault(v => v.Length > 0) ?? "";
        PickIsoInto(VcuIso, patched);
    }

    private void PickIsoInto(TextBox box, string patched)
    {
        if (patched.Length == 0)
        {
            MessageBox.Show(this, "Enter the vCenter on the first row first.", "Patch ISO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Yes is the default answer, so the vCenter being patched is assumed unless the user picks
        // No.
        var answer = MessageBox.Show(this,
            $"Does the datastore with the ISO reside within the vCenter being patched ({patched})?\n\nYes: sign in to {patched} and browse its datastores.\nNo: name the vCenter that has the datastore, and sign in to that one.",
            "Patch ISO", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (answer == MessageBoxResult.Cancel) return;
        string vc = patched;
        if (answer == MessageBoxResult.No)                      // the ISO lives in another vCenter
        {
            var dlg = new TextDialog(this, "Patch ISO", "Which vCenter has the datastore with the ISO?", "Its name as you would sign in to it. You are asked to sign in to it next.", "");
            // A cancelled dialog or blank text stops here; nothing is read.
            if (dlg.ShowDialog() != true || dlg.Value.Trim().Length == 0) return;
            vc = dlg.Value.Trim();
        }
        // Sign-ins for role "vc" are kept per server, so naming another vCenter asks for that
        // server's account separately.
        var picked = Pick("Patch ISO", "Which ISO?", "isos", vc, "vc", "vCenter account for " + vc, "", multi: false);
        if (picked.Count > 0) box.Text = picked[0].Name;
    }

    private void PickPlink_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Where is plink.exe?", Filter = "plink.exe|plink.exe|Programs (*.exe)|*.exe", CheckFileExists = true };
        if (dlg.ShowDialog(this) == true) VcuPlinkPath.Text = dlg.FileName;
    }

    private void PickLogFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Log folder for the vCenter upgrade" };
        string initial = VcuLogFolder.Text.Trim();
        // The browser starts in the current log folder only when that folder exists; otherwise the
        // dialog uses its own default.
        if (initial.Length > 0 && Directory.Exists(initial)) dlg.InitialDirectory = initial;
        if (dlg.ShowDialog(this) == true) VcuLogFolder.Text = dlg.FolderName;
    }

    // Signs in once as SSO administrator (unless a lookup credential is configured),
    // reads the VMs of every vCenter listed, and fills in a row's host and VM name
    // where exactly one VM matches its vCenter.
    private async void FindVcuHosts_Click(object sender, RoutedEventArgs e)
    {
        // Each row is a triple of vCenter, host and VM boxes. Only rows with vCenter text are
        // looked up.
        var want = vcuRows.Where(r => r.Item1.Text.Trim().Length > 0).ToList();
        if (want.Count == 0)
        {
            MessageBox.Show(this, "Enter the vCenters first.", "JALVIVIK Midrange Patching Tool", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string first = want[0].Item1.Text.Trim();
        SignIn? sso = null;
        // A single SSO sign-in, kept under the first vCenter's name, is used for every vCenter
        // listed. It is skipped when a lookup credential is configured.
        if (settings.LookupCredential.Length == 0)
        {
            sso = LookupSignIn(this, first, "sso",
                want.Count == 1 ? "SSO administrator for " + first : $"SSO administrator for the {want.Count} vCenters listed", "administrator@vsphere.local");
            if (sso is null) return;
        }
        // The button is disabled during the read and restored in the finally block, even if
        // Lookup.Run throws.
        VcuFind.IsEnabled = false; var was = VcuFind.Content; VcuFind.Content = "Reading… (up to a minute)";
        string servers = string.Join(",", want.Select(w => w.Item1.Text.Trim()));
        LookupResult res;
        try
        {
            res = await Lookup.Run(LookupEngine, "vcvm", servers, sso, false, settings.LookupModules, settings.LookupCredential, CancellationToken.None);
            // The certificate is trusted only when the first try failed for a certificate reason
            // and the user answers Yes (the default is No). That trust applies to the retry only.
            if (!res.Ok && res.CertProblem && MessageBox.Show(this,
                    res.Error + "\n\nTrust the certificate for this lookup only and try again?", "Find hosts and VM names",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                res = await Lookup.Run(LookupEngine, "vcvm", servers, sso, true, settings.LookupModules, settings.LookupCredential, CancellationToken.None);
        }
        finally { VcuFind.Content = was; VcuFind.IsEnabled = true; }
        if (!res.Ok)
        {
            // On failure the remembered SSO account for the first vCenter is forgotten, so the
            // next try asks for a sign-in again.
            remembered.RemoveAll(x => x.Role == "sso" && x.Server.Equals(first, StringComparison.OrdinalIgnoreCase));
            MessageBox.Show(this, "Could not read from the vCenters: " + res.Error, "Find hosts and VM names", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var msg = new System.Collections.Generic.List<string>();
        // A row is filled only when exactly one returned VM has its server name. Several matches
        // are reported for manual entry, and none leaves the row unchanged and unmentioned.
        foreach (var (vcc, hostBox, vmBox) in want)
        {
            string vc = vcc.Text.Trim();
            var found = res.Rows.Where(x => x.Server.Equals(vc, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 1)
            {
                hostBox.Text = found[0].Detail;
                vmBox.Text = found[0].Name;
                msg.Add($"{vc}: VM {found[0].Name} on {found[0].Detail}.");
            }
            else if (found.Count > 1)
                msg.Add($"{vc}: {found.Count} VMs report that name ({string.Join(", ", found.Select(f => f.Name))}); enter the right one by hand.");
        }
        // Notes from the lookup follow the per-vCenter lines in the same message.
        msg.AddRange(res.Notes);
        MessageBox.Show(this, msg.Count > 0 ? string.Join("\n", msg) : "Nothing was found.",
            "Find hosts and VM names", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Whether a prompt asks for the path of a file, and the file filter
    /// to browse with (ZIP, private key, or any file).</summary>
    private static bool AsksForPath(string prompt, out string filter)
    {
        // ".zip" is checked before ".pem", so a prompt that names both gets the ZIP filter.
        filter = prompt.Contains(".zip", StringComparison.OrdinalIgnoreCase) ? "ZIP file (*.zip)|*.zip|All files|*.*"
                 : prompt.Contains(".pem", StringComparison.OrdinalIgnoreCase) ? "Private key (*.pem)|*.pem|All files|*.*"
                 : "All files|*.*";
        // The prompt must contain "path to", "path of", "file name" or "file path" as whole words.
        // For example, "Enter the path to bundle.zip" returns true with the ZIP filter.
        return Regex.IsMatch(prompt, @"\bpath (to|of)\b|\bfile (name|path)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// One remembered sign-in. Message is empty for entries stored by LookupSignIn; Offers and
    /// LookupSignIn match on these fields.
    /// </summary>
    private record Remembered(string Message, string Server, string Role, SignIn Value);
}
