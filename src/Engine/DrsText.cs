namespace Dordatra.Engine;

/// <summary>
///     The words the window shows about DRS, both in the run's own scrolling text and in the pre-flight plan.
///     One place, so the two agree and the wording is tested on its own. The script (<c>Set-ClusterDrs.ps1</c>) says the
///     same things at roughly the same time, and the script is the source of truth for what actually happens; these
///     are for the screen. Keep them in step with the script and with <c>toolkit-manual.md</c>.
///     This also holds the words for an unreadable reminder note (<see cref="NoteUnreadable" />), for a change stopped
///     when the window closed (<see cref="StoppedAndBack" />), for the ways the DRS check can end
///     (<see cref="NotSet" />, <see cref="TurnedOff" />, <see cref="NotChecked" />), and the table's reason for touching DRS at all.
/// </summary>
public static class DrsText
{
    /// <summary>
    ///     For the file at <see cref="BuildPaths.DrsFakeFile" />, used only when the test setting <c>DrsFake</c> is on
    ///     in <c>toolkit.json</c>.
    /// </summary>
    public const string FakeOn =
        "TEST SETTING: with the stand-in test script, DRS is read from a stand-in file (DrsFake in toolkit.json), not from a vCenter.";

    /// <summary>The test setting DrsFake is in <c>toolkit.json</c>, but DRS is checked on the real vCenter here.</summary>
    public const string FakeIgnored =
        "toolkit.json holds the test setting DrsFake. It is ignored here: it only applies to the tool's own stand-in test script. DRS is checked on the real vCenter.";

    /// <summary>The settings' DRS check is switched off: nothing is read from vCenter and nothing is changed.</summary>
    public const string CheckOff =
        "The DRS check is switched off in toolkit.json (\"DrsCheck\": false). DRS, its rules and its VM overrides are not checked or changed by the tool; the script runs as it would by hand.";

    /// <summary>The test setting LookupCredential is in <c>toolkit.json</c>: the pick lists and the DRS step use the saved sign-in.</summary>
    public const string SavedSignIn =
        "toolkit.json holds the test setting LookupCredential: Connect, the pick lists and the DRS step sign in with that saved sign-in file, not with what you type. Remove it for real use.";

    /// <summary>The read-only lead, for the pre-flight table: it does not touch the cluster, it only looks.</summary>
    public const string AsBefore = "DRS, its rules and its VM overrides are as they were before the run.";

    /// <summary>The ending states reason from what was read, so a failed check asks for that same check, not any other.</summary>
    public const string UnreadableCheck =
        "In vCenter, check the DRS level, the DRS rules and the VM overrides of the clusters this tool has patched before.";

    /// <summary>The pre-flight table's reason for a cluster's DRS row: why the tool touches DRS, and what it puts back.</summary>
    public static string Row(string done, string scope) =>
        "Checked on each cluster before anything is done to it. Off: that cluster is not " + done
        + ". Otherwise, for " + scope + ": a Manual or Partially automated level is set to Fully automated, "
        + "DRS rules that are on (keep together, keep apart, VMs to hosts) are switched off, "
        + "and VM overrides that stop a VM moving by itself (Manual, Partially automated, Disabled) are set to Fully automated. "
        + "All of it is put back exactly as it was afterwards. DRS itself is never switched off or on for the cluster.";

    /// <summary>One line of rule names, with their kind: <c>'Keep app together' (keep together), 'App on host 12' (VMs to hosts)</c>.</summary>
    public static string List(IEnumerable<DrsRule> rules) => string.Join(", ", rules.Select(r => $"'{r.Name}' ({r.Kind})"));

    /// <summary>
    ///     One line of VM names with the automation level of their override; with <paramref name="was" /> the level is
    ///     prefixed with "was".
    /// </summary>
    public static string VList(IEnumerable<DrsVm> vms, bool was = true) => string.Join(
        ", ", vms.Select(v => $"'{v.Name}' ({(was ? "was " : "")}{v.WasWords})"));

    /// <summary>
    /// Counts of exactly 1 take the singular and every other count, 0 included, takes the plural,
    /// so N(0) gives "0 DRS rules". Callers check for an empty list before they use these.
    /// </summary>
    private static string NV(int n) => n == 1 ? "1 VM override" : n + " VM overrides";
    private static string N(int n) => n == 1 ? "1 DRS rule" : n + " DRS rules";
    private static string Was(int n) => n == 1 ? "was" : "were";
    private static string Is(int n) => n == 1 ? "is" : "are";
    private static string It(int n) => n == 1 ? "it" : "them";

    /// <summary>
    ///     The run's log line for a cluster the tool changed, in full: where the level was not already fully automatic,
    ///     the cluster is set to it and put back.
    /// </summary>
    /// <param name="c">The cluster name.</param>
    /// <param name="was">The DRS automation level the cluster had.</param>
    /// <param name="rules">The DRS rules switched off for its hosts to be emptied, and put back.</param>
    /// <param name="scope">How far the change went.</param>
    /// <param name="until">When it is put back: "at the end" or "at the end of this run".</param>
    /// <param name="alreadyOff">Rules already off before the run: put back as they were, not switched back on.</param>
    /// <param name="vms">
    ///     VM overrides that could stop a VM moving by itself, set to Fully automated for the cluster's hosts to be emptied,
    ///     and put back as they were.
    /// </param>
    public static string Changed(string c, string was, IReadOnlyList<DrsRule> rules, string scope, string until, int alreadyOff = 0, IReadOnlyList<DrsVm>? vms = null)
    {
        // A null list of overrides counts as none, so the wording without overrides below is used.
        vms ??= NoVms;
        // The level is named and put back only where DrsResult.Full says the level read was not
        // already fully automatic.
        var setTo = !DrsResult.Full(was);
        var word = DrsResult.Words(was);
        // This text starts with a space and goes at the end of every ending below. For example,
        // alreadyOff 2 gives " 2 DRS rules that were already off are left off."
        var already = alreadyOff > 0
            ? $" {N(alreadyOff)} that {Was(alreadyOff)} already off {(alreadyOff == 1 ? "is" : "are")} left off."
            : "";
        // With overrides the line is built up sentence by sentence, so any mix of level, rules and
        // overrides reads as one line. The override sentence is always in this branch.
        if (vms.Count > 0)
        {
            var sentences = new List<string>();
            var back = new List<string>();
            if (setTo)
            {
                sentences.Add($"DRS on '{c}' was {word}: set to Fully automated for {scope}.");
                back.Add("DRS to " + word);
            }

            if (rules.Count > 0)
            {
                sentences.Add(
                    $"{N(rules.Count)} on '{c}' {Was(rules.Count)} switched off for {scope}, so its hosts can be emptied: {List(rules)}.");
                back.Add("the rule" + (rules.Count == 1 ? "" : "s") + " switched on again");
            }

            sentences.Add(
                $"{NV(vms.Count)} on '{c}' {Was(vms.Count)} set to Fully automated for {scope}, so {(vms.Count == 1 ? "that VM" : "those VMs")} can be moved off a host: {VList(vms)}.");
            back.Add(vms.Count == 1 ? "the VM override as it was" : "each VM override as it was");
            // Here the list always holds the override item, so a count of 1 means only overrides
            // changed, and one short sentence says so. Otherwise each item is listed, for example
            // "All of it is put back at the end: DRS to Manual, the rules switched on again, each
            // VM override as it was."
            var put = back.Count != 1
                ? "All of it is put back " + until + ": " + string.Join(", ", back) + "."
                : vms.Count == 1 ? "It is put back as it was " + until + "." : "They are put back as they were " + until + ".";
            return string.Join(" ", sentences) + " " + put + already;
        }

        if (rules.Count == 0)
        {
            return $"DRS on '{c}' was {word}: set to Fully automated for {scope}. It is set back to {word} {until}.";
        }

        // This sentence is shared by the two endings below: rules alone, or rules and level
        // together.
        var stopped = $"{N(rules.Count)} on '{c}' {Was(rules.Count)} switched off for {scope}, so its hosts can be emptied: {List(rules)}.";
        // The level was already fully automatic, so only the rules are named and switched back on.
        if (!setTo)
        {
            return $"{stopped} {(rules.Count == 1 ? "It is" : "They are")} switched back on {until}." + already;
        }

        return $"DRS on '{c}' was {word}: set to Fully automated for {scope}. {stopped} Both are put back {until}: DRS to {word}, the rule"
               + (rules.Count == 1 ? "" : "s") + " switched on again." + already;
    }

    /// <summary>The plan's line for a cluster a live run would change: what the live run would do; nothing is changed now.</summary>
    public static string Dry(string c, DrsResult r)
    {
        // Each part is empty when there is nothing of that kind to change. The parts are joined,
        // with the empty ones dropped.
        var setTo = !r.Automatic
            ? $"DRS on '{c}' is {DrsResult.Words(r.Level)}. A live run sets it to Fully automated, and back to {DrsResult.Words(r.Level)} when the cluster ends."
            : "";
        var rulePart = r.Rules.Count == 0
            ? ""
            : $"{N(r.Rules.Count)} on '{c}' {Is(r.Rules.Count)} switched on: {List(r.Rules)}. A live run switches {It(r.Rules.Count)} off so hosts can be emptied, and back on when the cluster ends.";
        var vmPart = r.Vms.Count == 0
            ? ""
            : $"{NV(r.Vms.Count)} on '{c}' {(r.Vms.Count == 1 ? "stops a VM" : "stop VMs")} being moved off a host by DRS: {VList(r.Vms, false)}. A live run sets {It(r.Vms.Count)} to Fully automated, and back as {(r.Vms.Count == 1 ? "it was" : "they were")} when the cluster ends.";
        var text = string.Join(" ", new[] { setTo, rulePart, vmPart }.Where(x => x.Length > 0));
        // An empty string means a live run would change nothing here. A lone "Dry run: not
        // changed." is never returned, so callers can test the length.
        return text.Length == 0 ? "" : text + " Dry run: not changed.";
    }

    /// <summary>The plan's line for a cluster the next run would not change: DRS on, fully automatic, nothing in the way.</summary>
    public static string Fine(string c, DrsResult r) =>
        $"DRS on '{c}' is on and Fully automated{(r.Ok ? "; no DRS rule is switched on and no VM override is in the way" : "")}.";

    /// <summary>The action line while DRS is being set for the run.</summary>
    public static string Setting(string c, string was, IReadOnlyList<DrsRule> rules, string scope, IReadOnlyList<DrsVm>? vms = null)
    {
        // With overrides, the parts are listed after a semicolon. For example: "DRS on 'A', for
        // all hosts: switching off 2 DRS rules; setting 1 VM override to Fully automated."
        if (vms is { Count: > 0 })
        {
            var parts = new[] { DrsResult.Full(was) ? "" : "setting it to Fully automated", rules.Count == 0 ? "" : "switching off " + N(rules.Count), "setting " + NV(vms.Count) + " to Fully automated" }.Where(x => x.Length > 0);
            return $"DRS on '{c}', for {scope}: " + string.Join("; ", parts) + ".";
        }

        if (rules.Count == 0)
        {
            return DrsResult.Full(was)
                ? $"DRS: setting '{c}' to Fully automated for {scope}."
                : $"DRS: setting '{c}' to Fully automated for {scope}.";
        }

        return DrsResult.Full(was)
            ? $"DRS: switching off {N(rules.Count)} on '{c}' for {scope}."
            : $"DRS: setting '{c}' to Fully automated and switching off {N(rules.Count)} for {scope}.";
    }

    /// <summary>
    ///     The run found DRS switched OFF after it was checked. Nothing touched a host and there is nothing to put back;
    ///     DRS itself is never switched off or on here.
    /// </summary>
    public static string TurnedOff(string c) =>
        "DRS on '" + c + "' was switched OFF after it was checked, so none of its hosts was touched and nothing was changed "
        + "on it. If DRS should be on there, turn it on in vCenter and run this cluster again. The tool never switches DRS "
        + "on or off.";

    /// <summary>DRS could not be set for the run, so none of the cluster's hosts was touched.</summary>
    public static string NotSet(string c, string error) =>
        $"DRS on '{c}' could not be set for the run, so none of its hosts was touched: {Plain(error)}.";

    /// <summary>
    ///     A DRS change that had not finished when the window closed: it was stopped and put back as read, and the
    ///     cluster should be checked once in vCenter.
    /// </summary>
    public static string StoppedAndBack(string c) =>
        $"The DRS change on '{c}' had not finished when the window closed, so it was stopped, and DRS, its rules and its VM "
        + $"overrides were then put back as they were read. Check '{c}' in vCenter once: its DRS level, rules and VM "
        + "overrides should be as they were before the run. The tool reminds you of this at its next start.";

    /// <summary>
    ///     The tool's reminder note from an earlier run was there but could not be read. The tool does not treat that as
    ///     "nothing was left": it says the check for DRS, its rules and its VM overrides is still needed, and where the
    ///     unreadable note was kept (or that it could not be kept aside either - it then stays as it is, and this run's note
    ///     is not written).
    /// </summary>
    public static string NoteUnreadable(string keptAs) =>
        "The tool's reminder note from an earlier run could not be read, so the tool cannot say which clusters that run "
        + "left changed. In vCenter, check the DRS level, the DRS rules and the VM overrides of the clusters this tool "
        + "has patched before. "
        + (keptAs.Length > 0 ? "The unreadable note was kept as '" + keptAs + "'." : "The unreadable note could not be kept aside either: it stays as it is, and this run's note was not written.");

    /// <summary>DRS is off on the cluster, so none of its hosts was touched.</summary>
    public static string Off(string c) =>
        "DRS is OFF on '" + c + "', so none of its hosts was touched. If DRS should be on there, turn it on in vCenter and "
        + "run this cluster again. The tool never switches DRS on or off.";

    /// <summary>
    ///     The plan: a real run would not change this cluster, because DRS is off on it and the
    ///     tool does not switch DRS on or off. <paramref name="verb" /> is what the real run would otherwise do to this
    ///     cluster.
    /// </summary>
    public static string OffDry(string c, string verb) =>
        $"DRS is OFF on '{c}'. A live run would not {verb} this cluster. If DRS should be on there, turn it on in vCenter first. The tool never switches DRS on or off.";

    /// <summary>The plan: DRS could not be read on the cluster, so a live run would leave it alone.</summary>
    public static string NotRead(string c, string error, string verb) =>
        $"DRS on '{c}' could not be read: {Plain(error)}. A live run would not {verb} this cluster until it can be.";

    /// <summary>A cluster a live run could not read or change: none of its hosts was touched, because the check runs first.</summary>
    public static string NotChecked(string c, string error) =>
        $"DRS on '{c}' could not be checked, so none of its hosts was touched: {Plain(error)}.";

    /// <summary>The reminder note on disk could not be written: the run goes on, but cannot remind at the next start.</summary>
    public static string NoteNotWritten(string c) =>
        $"The note on disk for '{c}' could not be written ({DrsLedger.FilePath}). The run carries on and puts DRS back itself, but if the tool is ended hard during this run it will not be able to remind you at its next start.";

    /// <summary>The action in progress: what DRS is being put back to.</summary>
    public static string Restoring(string c, string was, IReadOnlyList<DrsRule> rules, IReadOnlyList<DrsVm>? vms = null)
    {
        // Same shape as Setting, read the other way. A level that was fully automatic is left out,
        // because there is nothing to set back.
        if (vms is { Count: > 0 })
        {
            var back = new[]
            {
                DrsResult.Full(was) ? "" : "its level to " + DrsResult.Words(was),
                rules.Count == 0 ? "" : N(rules.Count) + " switched on again",
                NV(vms.Count) + " as " + (vms.Count == 1 ? "it was" : "they were")
            }.Where(x => x.Length > 0);
            return $"DRS on '{c}': putting back " + string.Join("; ", back) + ".";
        }

        if (rules.Count == 0)
        {
            return DrsResult.Full(was)
                ? $"DRS: setting '{c}' back to {DrsResult.Words(was)}."
                : $"DRS: setting '{c}' back to {DrsResult.Words(was)}.";
        }

        return DrsResult.Full(was)
            ? $"DRS: switching {N(rules.Count)} on '{c}' back on."
            : $"DRS: setting '{c}' back to {DrsResult.Words(was)} and switching {N(rules.Count)} back on.";
    }

    /// <summary>The log line once it is done: says what actually came back, and not what was intended.</summary>
    public static string Restored(string c, string was, IReadOnlyList<DrsRule> rules, IReadOnlyList<int> missing, IReadOnlyList<DrsVm>? vms = null, IReadOnlyList<string>? missingVms = null)
    {
        vms ??= NoVms;
        missingVms ??= Array.Empty<string>();
        // Rules whose keys are in missing are left out of the "switched back on" part and worded
        // by Gone instead. That way the line never claims a rule came back when it did not. VM
        // overrides are matched the same way, by key.
        var set = rules.Where(r => !missing.Contains(r.Key)).ToList();
        var putVms = vms.Where(v => !missingVms.Contains(v.Key)).ToList();
        var level = DrsResult.Full(was) ? "" : "DRS on '" + c + "' is set back to " + DrsResult.Words(was);
        var rulesPart = set.Count == 0 ? "" : $"{N(set.Count)} {Is(set.Count)} switched back on: {List(set)}";
        var vmPart = putVms.Count == 0
            ? ""
            : $"On '{c}', {NV(putVms.Count)} {Is(putVms.Count)} put back as {(putVms.Count == 1 ? "it was" : "they were")}: {VList(putVms)}.";
        // Level and rules share one sentence where both are there, for example "DRS on 'A' is set
        // back to Manual, and 2 DRS rules are switched back on: ...". With the level alone that
        // clause stands by itself, and with the rules alone the sentence starts "On 'A', ...".
        var body = level.Length > 0 && rulesPart.Length > 0 ? level + ", and " + rulesPart + "." : level.Length > 0 ? level + "." : rulesPart.Length > 0 ? $"On '{c}', {rulesPart}." : "";
        // Empty parts are dropped. If nothing was put back and nothing is gone, the result is an
        // empty string.
        return string.Join(" ", new[] { body, vmPart, Gone(c, rules, missing, vms, missingVms) }.Where(x => x.Length > 0));
    }

    /// <summary>
    ///     Rules the run had to take away for good because they are no longer in the cluster (removed while the run was
    ///     going); switching them back on then is impossible, so the line says that, not an attempt and an error after it.
    /// </summary>
    public static string Gone(string c, IReadOnlyList<DrsRule> rules, IReadOnlyList<int> missing, IReadOnlyList<DrsVm>? vms = null, IReadOnlyList<string>? missingVms = null)
    {
        // Same key split as Restored, kept the other way round: only the rules and overrides that
        // could not come back.
        var gone = rules.Where(r => missing.Contains(r.Key)).ToList();
        var goneVms = (vms ?? NoVms).Where(v => (missingVms ?? Array.Empty<string>()).Contains(v.Key)).ToList();
        var rulesPart = gone.Count == 0
            ? ""
            : $"{N(gone.Count)} could not be switched back on because {(gone.Count == 1 ? "it is" : "they are")} no longer in '{c}' (removed while the run was going): {List(gone)}.";
        var vmPart = goneVms.Count == 0
            ? ""
            : $"{NV(goneVms.Count)} could not be put back because the VM{(goneVms.Count == 1 ? " is" : "s are")} no longer in '{c}': {VList(goneVms)}.";
        // Trim removes the joining space when either part is empty. When both are empty the result
        // is "".
        return (rulesPart + " " + vmPart).Trim();
    }

    /// <summary>The ending states, when a cluster could not be put back: the wording follows what is still known, not a guess.</summary>
    public static string Left(string c, string was, IReadOnlyList<DrsRule> rules, string error, bool sure = false, IReadOnlyList<DrsVm>? vms = null)
    {
        vms ??= NoVms;
        var vmPart = vms.Count == 0
            ? ""
            : sure
                ? $"{NV(vms.Count)} on '{c}' {Is(vms.Count)} still set to Fully automated: {VList(vms)}. Set {It(vms.Count)} back in vCenter (the cluster's Configure tab, VM Overrides)."
                : $"{NV(vms.Count)} on '{c}' may still be set to Fully automated: {VList(vms)}. Check {It(vms.Count)} in vCenter (the cluster's Configure tab, VM Overrides) and set {It(vms.Count)} back.";
        // A level that was already fully automatic was never changed, so there is nothing to
        // report for it.
        var level = DrsResult.Full(was)
            ? ""
            : sure
                ? $"DRS on '{c}' is still Fully automated; it was {DrsResult.Words(was)}. Set it back in vCenter."
                : $"DRS on '{c}' may still be Fully automated; it was {DrsResult.Words(was)}. Check it in vCenter and set it back.";
        // With sure, the cluster is stated as still changed, and "Everything else was put back" is
        // said only when the rules are all that is left. Without it, the operator is asked to
        // check, because the script's report did not settle what is left.
        var rulesPart = rules.Count == 0
            ? ""
            : sure
                ? $"{N(rules.Count)} on '{c}' {Is(rules.Count)} still switched off: {List(rules)}. Switch {It(rules.Count)} back on in vCenter.{(level.Length == 0 && vmPart.Length == 0 ? " Everything else was put back." : "")}"
                : $"{N(rules.Count)} on '{c}' may still be switched off: {List(rules)}. Check {It(rules.Count)} in vCenter and switch {It(rules.Count)} back on.";
        // The reason is added even when every part is empty. Trim then drops the leading space it
        // would begin with, giving "Reason given: ...". Plain removes trailing full stops, so the
        // added "." is not doubled.
        return (string.Join(" ", new[] { level, rulesPart, vmPart }.Where(x => x.Length > 0)) + (error.Length > 0 ? $" Reason given: {Plain(error)}." : "")).Trim();
    }

    /// <summary>An error text ready to sit inside a sentence: trimmed, without a closing full stop.</summary>
    public static string Plain(string error) => error.Trim().TrimEnd('.');

    /// <summary>
    ///     After a failed change, narrows what is shown as left changed to what the script reported as still left; the
    ///     last item says whether it was narrowed. Where the script reported nothing, the inputs come back as they are.
    /// </summary>
    public static (string Was, IReadOnlyList<DrsRule> Rules, IReadOnlyList<DrsVm> Vms, bool ByHand) Narrow(string was, IReadOnlyList<DrsRule> rules, IReadOnlyList<DrsVm> vms, DrsResult failed)
    {
        // No StillLeft means the script gave no report of what is left. Everything passed in is
        // then shown as possibly left, and the flag stays false.
        if (failed.StillLeft is not { } left)
        {
            return (was, rules, vms, false);
        }

        // Where the script does not report the level as left, the read level is swapped for
        // "fullyAutomated", the fully automatic level, so the wording has no level to put back.
        // Rules and overrides are cut down to the keys in the report, and an empty report list
        // leaves none.
        return (
            left.Level ? was : "fullyAutomated",
            rules.Where(r => left.Rules.Contains(r.Key)).ToList(),
            vms.Where(v => left.Vms.Contains(v.Key)).ToList(),
            true);
    }

    /// <summary>Short words for what has to be put back by hand.</summary>
    public static string ByHand(bool level, bool rules, bool vms = false)
    {
        // The order of these checks matters. Overrides alone get their own words, and overrides
        // with anything else fall to the general "DRS settings". Only after that are level and
        // rules weighed.
        if (vms && !level && !rules)
        {
            return "put VM overrides back by hand";
        }

        if (vms)
        {
            return "put DRS settings back by hand";
        }

        if (level && rules)
        {
            return "put DRS and its rules back by hand";
        }

        // The level alone gives "set DRS back by hand", and so do all three flags false.
        return rules ? "switch DRS rules back on by hand" : "set DRS back by hand";
    }

    /// <summary>The comparison column in the pre-flight table during the run: what is being done right now.</summary>
    public static string RowRestoring(string was, IReadOnlyList<DrsRule> rules, IReadOnlyList<DrsVm>? vms = null)
    {
        // Overrides together with a level or rules get the general wording. Overrides alone are
        // named as overrides.
        if (vms is { Count: > 0 })
        {
            if (!DrsResult.Full(was) || rules.Count > 0)
            {
                return "Putting DRS settings back";
            }

            return "Putting VM overrides back";
        }

        if (rules.Count == 0)
        {
            return "Setting DRS back to " + DrsResult.Words(was);
        }

        return DrsResult.Full(was)
            ? "Switching DRS rules back on"
            : "Setting DRS back to " + DrsResult.Words(was) + " and its rules back on";
    }

    /// <summary>The rule keys for the <c>-Rules</c> argument (<see cref="Drs.Run" />), comma separated.</summary>
    public static string Keys(IEnumerable<DrsRule> rules) => string.Join(",", rules.Select(r => r.Key));

    /// <summary>The VM override tokens for the <c>-Vms</c> argument (<see cref="Drs.Run" />), comma separated.</summary>
    public static string Tokens(IEnumerable<DrsVm> vms) => string.Join(",", vms.Select(v => v.Token));

    /// <summary>
    /// A shared empty list, used wherever a null list of overrides comes in. Nothing adds to it, so
    /// one instance serves every call.
    /// </summary>
    private static readonly IReadOnlyList<DrsVm> NoVms = [];
}
