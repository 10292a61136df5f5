/*
 * Turns the events a running script sends into everything the window binds to: a coloured log, one
 * tile per node with its step and status, a headline, the keys the script offers, and any question
 * it asks. Apply is the single way in; it sends each event by type to a handler that writes to the
 * log through Add or Say, moves tiles on according to the tool kind, or builds a Question. Answers
 * are queued in Outbox for the caller to deliver to the script. Tick has to be called regularly,
 * because it releases held menus and blank lines, expires keys and reports silence. Partial lines,
 * the held menu and the held blank are buffers shared across calls, so events must be applied in
 * the order the script produced them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dordatra.Engine;

namespace Dordatra.Model;

/// <summary>
/// Everything the window shows. It is turned from the events the script sends, and the
/// answers of the Needs-you card it hands back again.
/// </summary>
public sealed class RunModel : Observable
{
	/// <summary>
	/// For the VcUpgrade tool, one tile per chosen node is created up front, in the order of the
	/// choices. Steps is one less than the tool's step count, so a tile's Step runs from 0 to
	/// Steps. Other tools start with no tiles and add them as lines and records name hosts.
	/// </summary>
	public RunModel(ToolDef tool, RunChoices choices)
	{
		Tool = tool;
		Choices = choices;

		if (tool.Kind == ToolKind.VcUpgrade)
		{
			foreach (var vc in choices.Nodes)
				Tiles.Add(new TileVm(vc, "In upgrade order") { Steps = tool.Steps.Length - 1, Status = "Waiting its turn" });
		}
	}

	public ToolDef Tool { get; }
	public RunChoices Choices { get; }

	private Question? question;
	/// <summary>
	/// Index into Choices.VCenters, advanced by each call to NextListedVCenter.
	/// </summary>
	private int vcListed;
	/// <summary>
	/// Counts cluster switches made after the previous cluster had reported at least one tile.
	/// OnEnd uses it when no cluster was ever picked by name.
	/// </summary>
	private int clustersBefore;
	/// <summary>
	/// True when the previous VcUpgrade line was a rule of more than 20 '=' characters. The phase
	/// pattern is only tried on the line straight after one.
	/// </summary>
	private bool lastHeadWasRule;
	/// <summary>
	/// Non-blank lines remembered since the last prompt was resolved. It limits how far back
	/// OptionLabels looks, and 0 marks a prompt repeated with nothing printed in between.
	/// </summary>
	private int sinceAsk;

	/// <summary>A question is asked when the script stops to wait for the person.</summary>
	public Question? Question
	{
		get => question;
		// NeedsYou is raised only when Set reports that the question actually changed.
		private set { if (Set(ref question, value)) Raise(nameof(NeedsYou)); }
	}
	public bool NeedsYou => Question != null;

	/// <summary>
	/// phase starts as "running"; Quiet and SayQuiet stay silent once it is anything else.
	/// </summary>
	private string phase = "running", headline = "Starting the script", sub = "", notice = "";
	/// <summary>
	/// The last heading-like line seen, used as the Context and Sub of a question.
	/// </summary>
	private string lastHead = "";

	/// <summary>Running, done, stopped or failed.</summary>
	public string Phase { get => phase; private set => Set(ref phase, value); }
	public string Headline { get => headline; private set => Set(ref headline, value); }
	public string Sub { get => sub; private set => Set(ref sub, value); }

	/// <summary>Shown while the script waits for a sign-in.</summary>
	public string Notice { get => notice; private set => Set(ref notice, value); }
	public bool CredInConsole { get; private set; }

	/// <summary>
	/// Whether the script itself reported the run was live, rather than a dry run. This is read
	/// from what the script actually said and not from the choice we handed it.
	/// </summary>
	public bool LiveSeen { get; private set; }

	/// <summary>
	/// Trimmed and cut to 110 characters by Apply; Quiet and SayQuiet quote it.
	/// </summary>
	public string LastSaid { get; private set; } = "";
	public string VcPhase { get; private set; } = "";
	public string VcResult { get; private set; } = "";

	/// <summary>
	/// Name of the node in the current upgrade round, taken from the round heading. While it is
	/// empty, findings are counted as pre-upgrade ones.
	/// </summary>
	private string vcRound = "";
	/// <summary>Errors and warnings the script found before the upgrade, per vCenter.</summary>
	private readonly Dictionary<string, (int Errors, int Warnings)> vcFindings = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Per node, the last stage|detail key that was logged, with percentages removed, so a stage
	/// repeated with only a new percentage is not logged twice.
	/// </summary>
	private readonly Dictionary<string, string> vcSaid = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Incremented once per applied event.
	/// </summary>
	public int Version { get; private set; }

	/// <summary>Answers for the script, each with why it was given.</summary>
	public Queue<(string Answer, string Why)> Outbox { get; } = new();

	/// <summary>The group every tile goes in; when not set, tiles go under their cluster.</summary>
	public string? TileGroup { get; set; }
	public void ShowGroup(string phase, string headline, string sub) { Phase = phase; Headline = headline; Sub = sub; }
	public void ShowQuestion(Question q) => Question = q;
	public void ShowNotice(string text, bool inConsole) { CredInConsole = inConsole; Notice = text; }
	public void ShowWhere(string vcenter, string cluster) { VCenter = vcenter; Cluster = cluster; }

	//  The log and its summary.

	/// <summary>Everything the script printed, in order, with the colour it asked for.</summary>
	public ObservableCollection<LogLine> Log { get; } = new();
	/// <summary>
	/// Goes straight into the log, without releasing the held blank or touching the recent lines.
	/// </summary>
	public void AddLine(LogLine l) => Log.Add(l);
	public void AddSummary(SummaryRow r) => Summary.Add(r);

	public void ShowKeys(IReadOnlyList<Choice> keys)
	{
		// Keys shown count as just seen, so ExpireKeys does not clear them at once.
		keysSeen = DateTime.Now;
		// An unchanged list, same count and each pair equal under ==, leaves the collection alone
		// so bound buttons do not flicker.
		if (Keys.Count == keys.Count && Keys.Zip(keys).All(p => p.First == p.Second)) return;
		Keys.Clear();
		foreach (var k in keys) Keys.Add(k);
	}

	/// <summary>
	/// Decided from the summary rows in order of precedence. Any ClusterComplete row with result
	/// Completed means done. Otherwise the last SafeExit, Stop or UnhandledError row decides, with
	/// UnhandledError meaning failed and the other two stopped, and its details as the reason.
	/// After that, a failed Phase, and then "stopped" with a default reason.
	/// </summary>
	public (string, string) Outcome()
	{
		var rows = Summary.ToList();
		if (rows.Any(r => r.Stage == "ClusterComplete" && r.Result == "Completed")) return ("done", "");
		var last = rows.LastOrDefault(r => r.Stage is "SafeExit" or "Stop" or "UnhandledError");
		if (last != null) return (last.Stage == "UnhandledError" ? "failed" : "stopped", last.Details);
		if (Phase == "failed") return ("failed", Sub);
		return ("stopped", "It ended before its cluster was finished.");
	}

	/// <summary>
	/// Each log line is trimmed before the pattern is tried.
	/// </summary>
	public bool Saw(Regex rx) => Log.Any(l => rx.IsMatch(l.Text.Trim()));

	/// <summary>What each node is doing and how far it has got.</summary>
	public ObservableCollection<TileVm> Tiles { get; } = new();

	/// <summary>
	/// Starts at MinValue, so keys added before anything refreshes it would count as stale.
	/// </summary>
	private DateTime keysSeen = DateTime.MinValue;

	public DateTime Started { get; } = DateTime.Now;
	public DateTime LastHeard { get; private set; } = DateTime.Now;

	/// <summary>
	/// The menu choices the script is currently offering, shown as buttons while there is no
	/// question to answer. Each is read off what the script printed.
	/// </summary>
	public ObservableCollection<Choice> Keys { get; } = new();
	public List<System.Text.Json.JsonElement> Records { get; } = new();
	public ObservableCollection<SummaryRow> Summary { get; } = new();
	public Queue<string> ScopeQueue { get; } = new();
	public string ScopeDatacenter { get; set; } = "";
	public List<string> ScopeDone { get; } = new();

	public string Cluster { get; private set; } = "";
	public string VCenter { get; private set; } = "";

	/// <summary>
	/// The last 40 non-blank lines with their kinds, oldest first. Option labels, pick rows and
	/// headings are read back from it.
	/// </summary>
	private readonly List<(string Text, string Kind)> recent = new();
	/// <summary>Text the script wrote without ending the line.</summary>
	private string partial = "", partialColour = "";

	/// <summary>
	/// Lines of one of the tool's menus, held back until the prompt after them is either answered
	/// for the person, and the menu dropped, or shown together with the menu.
	/// </summary>
	private readonly List<LogLine> menu = new();
	private bool menuOpen;
	/// <summary>
	/// When the current menu was opened; Tick releases it 4 seconds later.
	/// </summary>
	private DateTime menuAt;
	/// <summary>A blank line is held back briefly, so that one just before a menu goes with it.</summary>
	private LogLine? blank;
	/// <summary>
	/// When the blank was held; Tick releases it after 1.5 seconds.
	/// </summary>
	private DateTime blankAt;

	public string AttentionSummary()
	{
		if (AttentionCount == 0) return "";
		// Takes at most six flagged tiles. Each gets one reason: a reconnect by hand comes first,
		// then the note (prefixed by the status reason when the status carries "Needs attention:
		// "), and otherwise the status without that prefix.
		var names = string.Join("; ", Tiles.Where(t => t.Attention).Take(6).Select(t => t.Name + " (" +
			(t.ReconByHand ? "still Disconnected: reconnect it by hand"
			 : t.Note.Length > 0 ? (t.Status.StartsWith("Needs attention: ") ? t.Status.Replace("Needs attention: ", "") + "; " : "") + t.Note
			 : t.Status.Replace("Needs attention: ", "")) + ")"));
		// With eight flagged tiles, six names are listed, followed by "; and more".
		return "Needs attention: " + names + (AttentionCount > 6 ? "; and more" : "") + ". The script's verification table is in the log.";
	}
	public int DoneCount => Count("done");

	/// <summary>Hosts back in service.</summary>
	public int InService => Tiles.Count(t => t.BackInService);
	/// <summary>
	/// Skipped tiles are not counted as out, even when Out was left set.
	/// </summary>
	public int OutNow => Tiles.Count(t => t.Out && t.State != "skip");

	/// <summary>Tiles flagged Attention, from the script's own verification and results.</summary>
	public int AttentionCount => Tiles.Count(t => t.Attention);
	/// <summary>The wording with the number in it; empty when there is nothing to report.</summary>
	public string AttentionWords => AttentionCount == 0 ? "" : $"{AttentionCount} host{(AttentionCount == 1 ? " needs" : "s need")} attention";

	public void Heard() => LastHeard = DateTime.Now;

	/// <summary>
	/// The window reports the silence; it does not decide that someone is waiting for them.
	/// Only the script does that, and only by writing a question.
	/// </summary>
	public string Quiet()
	{
		// Silence is only reported while running and while nothing is visibly waiting: no
		// question, no held prompt and no sign-in notice.
		if (Phase != "running" || Question != null || HeldPrompt != null || Notice.Length > 0) return "";
		// Whole minutes, truncated, so 90 seconds of silence gives 1.
		var quiet = (int)(DateTime.Now - LastHeard).TotalMinutes;
		if (quiet < 1) return "";
		return $"The script is still running; it has written nothing for {quiet} min." +
			(LastSaid.Length > 0 ? " Its last line: " + LastSaid : "");
	}

	public void Apply(EngineEvent e)
	{
		// Every event, even one that changes nothing, bumps Version and counts as hearing from the
		// script.
		Version++;
		LastHeard = DateTime.Now;

		// The last line the script actually wrote, shown so the wait is never unexplained.
		if (e.T == "w")
		{
			// Only write events update LastSaid; whitespace-only text keeps the previous line.
			var t = e.Str("x").Trim();
			if (t is { Length: > 0 }) LastSaid = Short(t, 110);
		}

		// A menu that is still being held is abandoned by anything but more of itself or the
		// prompt it leads into.
		if (menuOpen && e.T != "w" && e.T != "ask") FlushMenu(true);

		// The event type picks the handler; unknown types only bump Version and LastHeard and
		// expire keys.
		switch (e.T)
		{
			case "w":
				// The nn flag means the script wrote without ending the line.
				OnWrite(e.Str("x"), e.Str("c"), e.Bool("nn"), e.At);
				break;
			case "ask":
				// The secure flag is kept on the question so the window can treat the answer as
				// secret.
				OnAsk(e.Str("p"), e.At, e.Bool("secure"));
				break;
			case "answered":
				Question = null;   // The script has taken its answer, and is carrying on.
				break;
			case "pick":
				OnPick(e);
				break;
			case "cred":
				CredInConsole = e.Bool("console");
				// The message differs for a console sign-in, typed into the console, and a
				// separate sign-in box; "credentials" stands in when the script names nothing.
				Notice = CredInConsole
					? "The script is asking for a sign-in: " +
						(e.Str("m") is { Length: > 0 } m ? m : "credentials") +
						". Its console is shown for you; type the user name and password there."
					: "The script has opened a Windows sign-in box: " +
						(e.Str("m") is { Length: > 0 } mm ? mm : "credentials") + ". Type the password there.";
				// Logged with the ask kind so it stands out like a question.
				Add(e.At, "Sign-in box open: " + e.Str("m"), "ask");
				break;
			case "credDone":
				Notice = "";
				break;
			case "rec":
				OnRecord(e);
				break;
			case "vcstage":
				OnVcStage(e);
				break;
			case "info":
				OnInfo(e.Str("x"), e.At);
				break;
			// Output text skips the colour mapping, menu holding and Learn, so its lines never
			// become keys or headlines.
			case "out":
				// One line at a time.
				foreach (var line in e.Str("x").Split('\n'))
					Add(e.At, line.TrimEnd('\r'), "info");
				break;
			case "warn":
				Add(e.At, "WARNING: " + e.Str("x"), "warn");
				break;
			case "err":
				Add(e.At, e.Str("x"), "bad");
				// A fatal error sets Phase to failed; OnEnd then keeps this headline, since it
				// only rewrites the headline when Phase is not failed.
				if (e.Bool("fatal"))
				{
					// The script's own words.
					Phase = "failed";
					Headline = "The script stopped with an error";
					Sub = e.Str("x");
				}
				break;
			case "note":
				Add(e.At, e.Str("x"), "dim");
				break;
			case "start":
				Add(e.At, $"Started {e.Str("script")} in PowerShell {e.Str("ps")}.", "dim");
				break;
			case "end":
				// -1 is used when the end event carries no code.
				OnEnd(e.Int("code", -1), e.At);
				break;
		}

		// Runs after every event, so keys older than 120 seconds go as soon as anything arrives.
		ExpireKeys();
	}

	/// <summary>
	/// One write of the script is more than one line sometimes. A partial line is held and put
	/// together with whatever comes next.
	/// </summary>
	private void OnWrite(string text, string colour, bool noNewline, string at)
	{
		// A held partial line is put in front; the finished line takes the colour of the write
		// that ends it.
		text = partial + text;

		if (noNewline)
		{
			// The script is expecting more after this, on the same line.
			partial = text;
			// Nothing is logged or parsed until a write without nn arrives, or the run ends and
			// OnEnd logs the partial text.
			partialColour = colour;
			return;
		}

		partial = "";

		// Each piece is logged through Take and then, trimmed, given to the parser for the tool's
		// kind. Lines held back in a menu still reach these parsers at once.
		foreach (var line in text.Split('\n'))
		{
			var l = line.TrimEnd('\r');

			// We do not judge what a line means. What the script printed is shown, in the kind
			// its colour asks for.
			var kind = colour switch
			{
				"Cyan" => "head",
				"Green" => "ok",
				"Yellow" => "warn",
				"Red" => "bad",
				"Magenta" => "head",
				"Gray" or "DarkGray" => "dim",
				_ => "info"
			};

			Take(at, l, kind);
			if (Tool.Kind == ToolKind.AutoDeploy) OnAutoDeployLine(l.Trim(), at);
			if (Tool.Kind == ToolKind.VcUpgrade) OnVcLine(l.Trim(), at);
			if (Tool.Kind == ToolKind.Patching) OnPatchingLine(l.Trim(), at);
		}
	}

	private void OnPatchingLine(string line, string at)
	{
		// Only a line asking for maintenance mode for a quoted host name does anything here.
		var m = MaintenanceAskRx.Match(line);
		if (!m.Success) return;

		var host = m.Groups[1].Value;
		var t = Tiles.FirstOrDefault(x => x.Name == host);
		if (t == null)
		{
			// A host first seen here goes under TileGroup if it is set, otherwise under the
			// current cluster when one is known.
			t = new TileVm(host, TileGroup ?? GroupNow("")) { Steps = Tool.Steps.Length - 1 };
			Tiles.Add(t);
		}

		// Leaving earlier makes the tile count for the cluster now being worked on.
		earlier.Remove(t);
		// Only a waiting tile is moved to work, so a repeated line never resets a tile further
		// along.
		if (t.State != "wait") return;

		t.State = "work";
		t.Status = "Going into Maintenance mode";
		t.Detail = "Its VMs are being moved off.";
		t.Stamp = at;
		SayStep(t, at);
	}

	private TileVm? VcTile(string name) =>
		Tiles.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

	private void OnVcLine(string line, string at)
	{
		Match m;
		// A phase heading is recognised only directly after a rule line and only when shorter than
		// 120 characters.
		if (lastHeadWasRule && (m = VcPhaseRx.Match(line)).Success && line.Length < 120)
		{
			VcPhase = line;
			var round = VcRoundRx.Match(line);
			if (round.Success)
			{
				// Round heading groups are round, total and node name. A heading for round 1 of 3
				// on nodeA gives vcRound "nodeA" and Cluster "round 1 of 3: nodeA".
				vcRound = round.Groups[3].Value;
				Cluster = $"round {round.Groups[1].Value} of {round.Groups[2].Value}: {vcRound}";
			}
		}

		// Worked out after the phase check, so it applies to the next line.
		lastHeadWasRule = line.Length > 20 && line.All(c => c == '=');

		if ((m = VcRunsRx.Match(line)).Success)
		{
			// Returns only when the named tile exists; otherwise the line is still tried against
			// the remaining patterns.
			var t = VcTile(m.Groups[1].Value);
			if (t != null)
			{
				t.Detail = "vCenter " + m.Groups[2].Value + " build " + m.Groups[3].Value;
				t.Stamp = at;
				return;
			}
		}

		if ((m = VcPlanRx.Match(line)).Success)
		{
			var t = VcTile(m.Groups[1].Value);
			if (t != null)
			{
				// The arrow in the plan is widened for display, and the result is cut to 90
				// characters.
				t.Detail = Short(m.Groups[2].Value.Replace(" -> ", "  →  "), 90);
				t.Stamp = at;
				return;
			}
		}

		if ((m = VcFindingRx.Match(line)).Success)
		{
			var level = m.Groups[1].Value;
			// The brackets at the end list one or more node names separated by commas; each known
			// one is updated, unknown names are passed over.
			foreach (var name in m.Groups[3].Value.Split(',', StringSplitOptions.TrimEntries))
			{
				var t = VcTile(name);
				if (t == null) continue;

				// Only Error and Warning findings seen before any round starts are counted.
				// "[Error ] message (a, b)" adds one error to both a and b.
				if (vcRound.Length == 0 && level != "Info")
				{
					var (errors, warnings) = vcFindings.TryGetValue(t.Name, out var found) ? found : (0, 0);
					vcFindings[t.Name] = level == "Error" ? (errors + 1, warnings) : (errors, warnings + 1);
				}

				if (level == "Error")
				{
					t.Detail = Short(m.Groups[2].Value.Trim(), 90);
					t.Stamp = at;
					// Before the rounds, the status shows the running error count, so a second
					// error turns "1 pre-upgrade error(s)" into "2 pre-upgrade error(s)".
					if (vcRound.Length == 0) t.Status = $"{vcFindings[t.Name].Errors} pre-upgrade error(s)";
				}
			}
			// A finding line is never tried as a result line.
			return;
		}

		if ((m = VcResultRx.Match(line)).Success) VcResult = m.Groups[1].Value;
	}

	private void OnVcStage(EngineEvent e)
	{
		// Drops a trailing percentage, so "Installing  42%" and "Installing  43%" compare as the
		// same status.
		static string Plain(string status) => Regex.Replace(status, @"\s+\d+%$", "");

		var name = e.Str("Node.Name");
		var stage = e.Str("Stage");
		var detail = e.Str("Detail");
		var percent = e.Str("Percent");

		// A node the choices did not list still gets a tile, so no stage is lost.
		var t = VcTile(name);
		if (t == null)
		{
			t = new TileVm(name, "In upgrade order") { Steps = Tool.Steps.Length - 1 };
			Tiles.Add(t);
		}

		void S(int step, string state, string status)
		{
			t.Step = step;
			t.State = state;
			t.Status = status;
		}

		var before = Plain(t.Status);
		t.Stamp = e.At;
		// True only for the node named in the current round heading.
		var current = string.Equals(name, vcRound, StringComparison.OrdinalIgnoreCase);

		// Stage names become plain wording; unknown stages are shown as they came.
		var said = stage switch
		{
			"ShuttingDown" => detail.Contains("rollback", StringComparison.OrdinalIgnoreCase) ? "Shut down for the rollback" : "Shut down for the group snapshot",
			"Snapshotted" => "Snapshot taken",
			"Reverted" => "Reverted to the first snapshot",
			"PowerCycling" => "Power cycling: it did not come back",
			"PoweringOn" => "Powering on",
			"WaitingForServices" => "Waiting for its services",
			"ServicesStarted" => "Every service started",
			"IsoMounted" => "ISO mounted",
			"IsoValid" => "ISO checked by the appliance",
			"IsoUnmounted" => "ISO unmounted",
			"IsoUnmountFailed" => "ISO NOT unmounted",
			_ => stage
		};

		// An empty detail keeps the previous one.
		if (detail.Length > 0) t.Detail = Short(detail, 90);

		// Step numbers follow the upgrade: 1 installing, 2 rebooting, 3 checks, 5 upgraded. Failed
		// keeps whatever step was reached.
		switch (stage)
		{
			case "Installing":
				S(1, "work", "Installing" + (percent.Length > 0 ? "  " + percent + "%" : ""));
				break;
			case "Installed":
				S(1, "work", "Installed, restarting services");
				break;
			case "Rebooting":
				S(2, "work", "Rebooting");
				break;
			case "Rebooted":
				S(2, "work", "Rebooted");
				break;
			case "Checking":
				S(3, "work", "Post-upgrade checks");
				break;
			case "Upgraded":
				S(5, "done", "Upgraded" + (detail.Length > 0 ? " to " + detail : ""));
				break;
			case "Failed":
				t.State = "bad";
				t.Status = "Failed";
				break;
			case "IsoUnmountFailed":
				// A failed tile keeps its Failed status; a done tile keeps its Upgraded prefix.
				if (t.State != "bad") t.Status = (t.State == "done" ? "Upgraded · " : "") + said;
				break;
			case "IsoMounted":
			case "IsoValid":
			case "IsoUnmounted":
				// ISO events only relabel tiles that are done, waiting or in a dry run; a working
				// tile's status stays as it is.
				if (t.State == "done") t.Status = "Upgraded · " + said.ToLowerInvariant();
				else if (t.State is "wait" or "dry") t.Status = said;
				break;
			case "Reverted":
				// A reverted node drops back to step 0 and is marked skip.
				t.Step = 0;
				t.State = "skip";
				t.Status = said;
				break;
			default:
				// For the other stages: a reverted or done tile keeps its prefix, the current node
				// past step 1 never falls below step 3, the current node not yet installing stays
				// at step 0, and any other node is still waiting its turn.
				if (t.State == "skip" && t.Status.StartsWith("Reverted"))
					t.Status = "Reverted to the first snapshot · " + said.ToLowerInvariant();
				else if (t.State == "done")
					t.Status = "Upgraded · " + said.ToLowerInvariant();
				else if (current && t.Step >= 1)
					S(Math.Max(t.Step, 3), "work", said);
				else if (current)
					S(0, "work", said);
				else
					t.Status = "Waiting its turn · " + said.ToLowerInvariant();
				break;
		}

		// The key ignores percentages, so Installing at 10% and then 20% share a key.
		var key = stage + "|" + Regex.Replace(detail, @"\d+\s*%", "");
		// A status that changes, ignoring any trailing percentage, is announced as a step.
		// Otherwise a line is logged only when the stage and detail differ from the last ones
		// logged for this node.
		if (Plain(t.Status) != before)
			SayStep(t, e.At);
		else if (!vcSaid.TryGetValue(name, out var last) || last != key)
			Say(e.At, $">> {name}: {said}{(detail.Length > 0 ? "  (" + Short(detail, 120) + ")" : "")}", "step");

		vcSaid[name] = key;
	}

	private TileVm AdTile(string name, string at)
	{
		var t = Tiles.FirstOrDefault(x => x.Name == name);
		if (t == null)
		{
			// For the hosts job, tiles go under the target, or "Hosts" when no target is set; for
			// any other job they go under "Rules".
			var group = Choices.Job == "hosts" ? (Choices.Target.Length > 0 ? Choices.Target : "Hosts") : "Rules";
			t = new TileVm(name, group) { Steps = Tool.Steps.Length - 1 };
			Tiles.Add(t);
		}

		// Every line about a tile renews its stamp, even when nothing else changes.
		t.Stamp = at;
		return t;
	}

	private void OnAutoDeployLine(string line, string at)
	{
		// Adds the optional bracketed part after a separator, or nothing when it is absent or
		// empty.
		static string Extra(Match m, int g) =>
			m.Groups[g].Success && m.Groups[g].Value.Length > 0 ? "  ·  " + m.Groups[g].Value : "";

		Match m;
		// Patterns are tried in turn and the first that matches returns, so each line changes at
		// most one tile.
		if ((m = AdNoChange.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			// Setting Step to Steps fills the tile's progress bar.
			t.Step = t.Steps;
			t.State = "done";
			t.Status = "Already on the image";
			t.Detail = Short(m.Groups[2].Value + Extra(m, 3), 90);
			return;
		}

		if ((m = AdWould.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.Step = 0;
			// In a live run a planned change waits its turn; in a preview it stays a dry-run tile.
			if (Choices.Live)
			{
				t.State = "wait";
				t.Status = "Waiting its turn";
			}
			else
			{
				t.State = "dry";
				t.Status = "Would change";
			}
			t.Detail = Short(m.Groups[2].Value + "  →  " + m.Groups[3].Value + Extra(m, 4), 90);
			return;
		}

		if ((m = AdChangingRule.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.Step = 0;
			t.State = "work";
			t.Status = "New revision, checking it";
			t.Detail = Short(m.Groups[2].Value + "  →  " + m.Groups[3].Value, 90);
			return;
		}

		if ((m = AdChanging.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.Step = 0;
			t.State = "work";
			t.Status = "Changing, then checking";
			t.Detail = Short(m.Groups[2].Value + "  →  " + m.Groups[3].Value + Extra(m, 4), 90);
			return;
		}

		if ((m = AdVerifiedRule.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.Step = t.Steps;
			t.State = "done";
			t.Status = "Changed and checked";
			t.Detail = Short(m.Groups[3].Value + "  ·  active, order " + m.Groups[2].Value, 90);
			return;
		}

		// A host is only marked verified when it already has a tile, so a stray VERIFIED line
		// never adds one.
		if ((m = AdVerifiedHost.Match(line)).Success && Tiles.Any(x => x.Name == m.Groups[1].Value))
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.Step = t.Steps;
			t.State = "done";
			t.Status = "Changed and checked";
			t.Detail = Short(m.Groups[2].Value, 90);
			return;
		}

		if ((m = AdFailedHost.Match(line)).Success)
		{
			var t = AdTile(m.Groups[1].Value, at);
			t.State = "bad";
			t.Status = "Failed";
			t.Detail = Short(m.Groups[2].Value, 90);
			return;
		}

		if ((m = AdFailed.Match(line)).Success)
		{
			// A failure without a name goes to the first tile that is working; with none working,
			// the line changes nothing.
			var working = Tiles.FirstOrDefault(x => x.State == "work");
			if (working != null)
			{
				working.State = "bad";
				working.Status = "Failed";
				working.Detail = Short(m.Groups[1].Value, 90);
				working.Stamp = at;
			}
		}
		else if (line.StartsWith("Processing stopped."))
		{
			// Every tile still waiting is marked skip once processing has stopped.
			foreach (var waiting in Tiles.Where(x => x.State == "wait"))
			{
				waiting.State = "skip";
				waiting.Status = "Not attempted (stopped)";
			}
		}
	}

	private void Add(string at, string text, string kind)
	{
		// A held blank is released first, so it appears before this line.
		FlushBlank();
		Log.Add(new LogLine(at, text, kind));
		Remember(text, kind);
	}

	private void Remember(string text, string kind)
	{
		// Blank lines are not remembered and do not count towards sinceAsk.
		if (string.IsNullOrWhiteSpace(text)) return;
		recent.Add((text, kind));
		sinceAsk++;
		// Only the newest 40 lines are kept.
		if (recent.Count > 40) recent.RemoveAt(0);
	}

	private void Take(string at, string line, string kind)
	{
		// While a menu is open, lines are collected instead of logged. Beyond 30 lines the menu is
		// treated as abandoned and logged with learning.
		if (menuOpen)
		{
			menu.Add(new LogLine(at, line, kind));
			Remember(line, kind);
			if (menu.Count > 30) FlushMenu(true);
			return;
		}

		// A line matching one of the tool's menu patterns opens a menu, which takes a held blank
		// along so it stays with the menu.
		if (Tool.Menus.Count > 0 && Tool.Menus.Any(m => m.IsMatch(line.Trim())))
		{
			menuOpen = true;
			menuAt = DateTime.Now;
			if (blank is { } held)
			{
				menu.Add(held);
				blank = null;
			}
			menu.Add(new LogLine(at, line, kind));
			Remember(line, kind);
			return;
		}

		// Blank lines are held only for tools that have menus; a second blank releases the first.
		if (Tool.Menus.Count > 0 && string.IsNullOrWhiteSpace(line))
		{
			FlushBlank();
			blank = new LogLine(at, line, kind);
			blankAt = DateTime.Now;
			return;
		}

		Add(at, line, kind);
		// Keys and headings are learned only from lines logged straight away; menu lines are
		// learned when an abandoned menu is flushed.
		Learn(line, kind);
	}

	private void FlushBlank()
	{
		if (blank is { } held)
		{
			blank = null;
			Log.Add(held);
		}
	}

	/// <summary>
	/// With learn true, for a menu nobody asked about, its lines are learned like ordinary output.
	/// With false, called just before a question is shown, they are only logged, and the menu's
	/// first lettered line becomes lastHead.
	/// </summary>
	private void FlushMenu(bool learn = false)
	{
		menuOpen = false;
		if (menu.Count == 0) return;

		// Copied before clearing, because Learn can reach code that reads the menu.
		var lines = menu.ToList();
		menu.Clear();
		FlushBlank();
		foreach (var l in lines)
		{
			Log.Add(l);
			if (learn && !string.IsNullOrWhiteSpace(l.Text)) Learn(l.Text, l.Kind);
		}

		// The first line with more than three characters and at least one letter or digit is taken
		// as the menu's heading.
		var head = lines.FirstOrDefault(x => x.Text.Trim().Length > 3 && x.Text.Any(char.IsLetterOrDigit));
		if (head != null && !learn) lastHead = head.Text.Trim();
	}

	private void Learn(string line, string kind)
	{
		// "press R to retry, or S to skip." gives R "Retry" from the first match, then S "Skip"
		// from the continuation after it.
		var press = PressRx.Match(line);
		if (press.Success)
		{
			AddKey(press.Groups[1].Value.ToUpperInvariant(), press.Groups[2].Value.Trim());
			foreach (Match more in AndRx.Matches(line[(press.Index + press.Length)..]))
				AddKey(more.Groups[1].Value, more.Groups[2].Value.Trim());
		}

		var dash = DashKeyRx.Match(line);
		// Keys from indented "X - label" lines are offered only while no question is open.
		if (dash.Success && Question == null) AddKey(dash.Groups[1].Value, dash.Groups[2].Value.Trim());

		var hasText = line.Any(char.IsLetterOrDigit);
		if (kind == "head" && line.Trim().Length > 3 && hasText) lastHead = line.Trim();

		// Coloured lines longer than six characters become the headline, unless they start with
		// "---" or a question is open or the run is no longer running.
		if (kind is "ok" or "head" or "warn" or "bad" && Question == null && Phase == "running" &&
			hasText && line.Trim().Length > 6 && !line.TrimStart().StartsWith("---"))
		{
			Headline = Short(line.Trim(), 90);
			Sub = "";
		}

		var cluster = Regex.Match(line, "^Cluster: (.+)$");
		if (cluster.Success) Cluster = cluster.Groups[1].Value.Trim();

		var connected = Regex.Match(line, @"^Connected to vCenter (\S+)");
		if (connected.Success) VCenter = connected.Groups[1].Value.Trim();

		// LiveSeen is set once any of these wordings appears and never cleared.
		if (Regex.IsMatch(line, @"Run mode:\s*LIVE|LIVE RUN selected|\bLIVE\b mode", RegexOptions.IgnoreCase)) LiveSeen = true;
	}

	private void AddKey(string key, string label)
	{
		keysSeen = DateTime.Now;
		// Only the label's first letter is raised; the rest is kept as written.
		var shown = char.ToUpper(label[0]) + label[1..];
		var had = Keys.FirstOrDefault(k => k.Answer == key);
		if (had != null)
		{
			// The same key and label again does nothing; a new label removes the old key, and the
			// key is added at the end.
			if (had.Label == shown) return;
			Keys.Remove(had);
		}

		Keys.Add(new Choice(key, shown, key));
	}

	private void ExpireKeys()
	{
		// Keys not refreshed for 120 seconds are cleared.
		if (Keys.Count > 0 && (DateTime.Now - keysSeen).TotalSeconds > 120) Keys.Clear();
	}

	public void Tick()
	{
		ExpireKeys();
		// A menu held for more than 4 seconds without a prompt is logged with learning.
		if (menuOpen && (DateTime.Now - menuAt).TotalSeconds > 4) FlushMenu(true);
		// A blank is held for at most about 1.5 seconds, and never while a menu is open.
		if (!menuOpen && blank != null && (DateTime.Now - blankAt).TotalSeconds > 1.5) FlushBlank();
		SayQuiet();
	}

	public void Forget(string key)
	{
		var k = Keys.FirstOrDefault(x => x.Answer == key);
		if (k != null) Keys.Remove(k);
	}

	private const string PausedForYou = "PAUSED: the script is waiting for your answer to the question above. Nothing more happens here until it is answered in the Needs you card.";

	private void OnAsk(string prompt, string at, bool secure = false)
	{
		// Offered keys are cleared and the menu is closed without being logged; Resolve either
		// drops it or logs it.
		Keys.Clear();
		var p = prompt.Trim();
		menuOpen = false;

		// When HoldWhile accepts the prompt, nothing is answered or asked; the prompt waits for
		// Release, and the log shows it without its bracketed choices.
		if (HoldWhile != null && HoldWhile(p))
		{
			HeldPrompt = p;
			heldSecure = secure;
			Say(at, $"PAUSED: the script is at its question \"{BracketRx.Replace(p, "").Trim()}\", which is held back and not answered yet, because {HoldWhy}. The script waits at its prompt meanwhile; nothing has been done yet.", "wait");
			return;
		}

		Resolve(p, at, secure);
		// Reset after the prompt is resolved, so lines printed after it count towards the next
		// prompt.
		sinceAsk = 0;
	}

	/// <summary>Whether a prompt is held back until <see cref="Release"/>.</summary>
	public Func<string, bool>? HoldWhile { get; set; }
	/// <summary>
	/// Quoted after "because" in the paused message.
	/// </summary>
	public string HoldWhy { get; set; } = "a check the tool makes first has not finished";
	public string? HeldPrompt { get; private set; }

	public void Release()
	{
		// Without a held prompt there is nothing to do.
		var down = HeldPrompt;
		if (down == null) return;

		HeldPrompt = null;
		var at = DateTime.Now.ToString("HH:mm:ss");
		Say(at, "CARRYING ON: the held question is answered now.", "wait");
		LastHeard = DateTime.Now;
		// The held prompt is resolved with the secure flag it arrived with.
		Resolve(down, at, heldSecure);
		sinceAsk = 0;
	}

	private void Resolve(string p, string at, bool secure)
	{
		// Tool.Answers are tried in order. The first whose pattern matches and which returns an
		// answer wins, and a null answer lets the next one try.
		foreach (var a in Tool.Answers)
		{
			if (!a.Prompt.IsMatch(p)) continue;
			var answer = a.Answer(this);
			if (answer == null) continue;

			Outbox.Enqueue((answer, a.Why));
			// An answered menu is dropped from the log.
			menu.Clear();
			// Without Says a standard line is logged, showing "(blank)" for an empty answer. A
			// Says that returns empty text logs nothing.
			var says = a.Says == null
				? $"Answered for you: {(answer.Length == 0 ? "(blank)" : answer)}, from {a.Why}."
				: a.Says(this, answer);
			if (says.Length > 0) Say(at, says, "you");
			return;
		}

		// True when the same prompt comes back with nothing printed since, so LabelsFor can reuse
		// the labels it found last time.
		var again = sinceAsk == 0 && menu.Count == 0;
		// Menu lines are logged without learning, so their keys are not offered twice.
		FlushMenu(false);
		Add(at, "? " + p, "ask");

		var choices = new List<Choice>();
		var free = true;
		var known = Asks.Keys(p);
		// A bracket at the end, such as "[Y/N/E]", gives keys Y, N and E. Each label comes from
		// the printed options, then from Asks.Keys, then from Asks.Usual.
		var bracket = BracketRx.Match(p);
		if (bracket.Success)
		{
			var inside = bracket.Groups[1].Value;
			// At least two keys joined by slashes are needed; a single word in brackets gives no
			// keys.
			var keys = Regex.Match(inside, "^([A-Za-z0-9]+(?:/[A-Za-z0-9]+)+)").Groups[1].Value;
			if (keys.Length > 0)
			{
				var labels = LabelsFor(p, again);
				foreach (var k in keys.Split('/'))
				{
					choices.Add(new Choice(k,
						labels.TryGetValue(k.ToUpperInvariant(), out var label) ? label
						: known.TryGetValue(k.ToUpperInvariant(), out var usual) ? usual
						: Asks.Usual(k), k));
				}
				free = false;
			}

			// "E to exit" adds an exit choice unless E is already among the keys.
			if (Regex.IsMatch(inside, @"\bE to exit\b", RegexOptions.IgnoreCase) &&
				!choices.Any(c => c.Answer.Equals("E", StringComparison.OrdinalIgnoreCase)))
				choices.Add(new Choice("E", "Exit safely", "E"));

			// A bracket holding only "or E to exit" still lets the person type an answer.
			if (Regex.IsMatch(inside, "^or E to exit$", RegexOptions.IgnoreCase)) free = true;
		}
		else
		{
			// Without a bracket, the keys Asks knows for this prompt are offered, and an exit
			// choice is added when the prompt expects the word typed.
			foreach (var kv in known) choices.Add(new Choice(kv.Key, kv.Value, kv.Key));
			if (Asks.TypeExit(p) && !choices.Any(c => c.Answer.Equals("E", StringComparison.OrdinalIgnoreCase)))
				choices.Add(new Choice("EXIT", "Exit safely", "EXIT"));
		}

		if (Regex.IsMatch(p, @"\(y/N\)|\(yes/no\)", RegexOptions.IgnoreCase))
		{
			// The answer follows the prompt's wording: "yes"/"no" for (yes/no), "y"/"n" for (y/N).
			var words = p.Contains("(yes/no)", StringComparison.OrdinalIgnoreCase);
			choices.Add(new Choice(words ? "yes" : "y", "Yes", words ? "yes" : "y"));
			choices.Add(new Choice(words ? "no" : "n", "No", words ? "no" : "n"));
			free = false;
		}

		// Numbered choices are built only when nothing else gave choices, sorted by number. With
		// no numbered labels found, the answer is free text.
		if (Regex.Match(p, @"^Choose (?:an image )?(\d+)(?:-| or |, )").Success && choices.Count == 0)
		{
			foreach (var option in LabelsFor(p, again).Where(o => char.IsDigit(o.Key[0])).OrderBy(o => int.Parse(o.Key)))
				choices.Add(new Choice(option.Key, option.Value, option.Key));
			free = choices.Count == 0;
		}

		if (Regex.IsMatch(p, @"Select \(e\.g\. 1,3", RegexOptions.IgnoreCase))
		{
			var rows = new List<PickRow>();
			// Scans the recent lines newest first, skipping until the first row is found, then
			// stopping at the first line that is not a row. Inserting at the front puts the rows
			// back in printed order.
			foreach (var (text, _) in recent.AsEnumerable().Reverse())
			{
				// A row looks like "  2) name hosts=4 current=value".
				var r = Regex.Match(text, @"^\s*(\d+)\)\s+(\S+)\s+hosts=(\S+)\s+current=(.*)$");
				if (!r.Success)
				{
					if (rows.Count > 0) break;
					continue;
				}

				rows.Insert(0, new PickRow
				{
					Index = int.Parse(r.Groups[1].Value),
					Name = r.Groups[2].Value,
					Info = r.Groups[3].Value + " hosts · now " + r.Groups[4].Value.Trim(),
					VCenter = ListedVCenterHeading()
				});
			}

			// Without any rows, the prompt falls through to an ordinary question.
			if (rows.Count > 0)
			{
				Question = new Question { Kind = "list", Prompt = p, Title = "Which clusters on " + ListedVCenterHeading() + "?", Rows = rows, Multi = true };
				Headline = "Needs you: pick the clusters";
				Sub = p;
				Say(at, PausedForYou, "wait");
				return;
			}
		}

		// Free text is allowed when no fixed keys were found or no choices exist at all.
		Question = new Question { Kind = "ask", Prompt = p, Choices = choices, FreeText = free || choices.Count == 0, Context = lastHead, Secure = secure };
		Headline = "Needs you: " + Short(Asks.Plain(p), 80);
		Sub = lastHead;
		Say(at, PausedForYou, "wait");
	}

	private void SayQuiet()
	{
		// The same conditions as Quiet, so the log and the window's status agree.
		if (Phase != "running" || Question != null || HeldPrompt != null || Notice.Length > 0) return;
		var quiet = (int)(DateTime.Now - LastHeard).TotalMinutes;
		if (quiet < 1)
		{
			quietSaid = 0;
			return;
		}

		// Between 1 and 4 minutes the mark is 1, so the line is logged once; after that it repeats
		// every 5 minutes. At 7 minutes the mark is 5, at 12 minutes 10.
		var mark = quiet < 5 ? 1 : quiet / 5 * 5;
		if (mark <= quietSaid) return;
		quietSaid = mark;
		Say(DateTime.Now.ToString("HH:mm:ss"),
			$"STILL RUNNING: the script has written nothing for {quiet} min. It is working, or waiting for an answer from a vCenter or a host; nothing is waiting for you." +
			(LastSaid.Length > 0 ? " Its last line: " + LastSaid : ""), "wait");
	}

	/// <summary>
	/// Unlike Add, nothing is remembered, so the window's own lines never feed labels, headings or
	/// sinceAsk.
	/// </summary>
	private void Say(string at, string text, string kind)
	{
		FlushBlank();
		Log.Add(new LogLine(at, text, kind));
	}

	private void SayStep(TileVm t, string at)
	{
		// The detail is appended only when the status does not already contain it, ignoring case.
		var detail = t.Detail.Length > 0 && !t.Status.Contains(t.Detail, StringComparison.OrdinalIgnoreCase) ? "  (" + t.Detail + ")" : "";
		Say(at, ">> " + t.Name + ": " + t.Status + detail, "step");
	}

	private void SayCounts(string at)
	{
		// Counts are logged only for patching, and only while tiles are grouped by cluster.
		if (TileGroup != null || Tool.Kind != ToolKind.Patching) return;
		var here = InCluster(Cluster).Where(t => t.State != "skip").ToList();
		// A host counts as back when it is in service, or when a dry-run tile has reached its last
		// step.
		var back = here.Count(t => t.BackInService || t.State == "dry" && t.Step >= t.Steps);
		Say(at, $"NOW{(Cluster.Length > 0 ? " in " + Cluster : "")}: {back} host{(back == 1 ? "" : "s")} {(Choices.Live ? "back in service" : "checked in the dry run")} so far, {here.Count(t => t.Out)} out of service.", "step");
	}

	private bool heldSecure;
	private int quietSaid;
	private Dictionary<string, string>? labelsLast;

	private string labelsLastFor = "";

	/// <summary>The most recent list the script asked from, as its own values.</summary>
	public IReadOnlyList<PickRow> LastPick { get; private set; } = new List<PickRow>();
	/// <summary>Clusters already worked, by their own name.</summary>
	private readonly HashSet<string> clustersWorked = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Every tile that was in the window before the cluster being worked on.</summary>
	private readonly HashSet<TileVm> earlier = [];

	/// <summary>The clusters that stopped, and why, in the order the run went.</summary>
	public List<(string Name, string Why)> StoppedClusters { get; } = [];

	/// <summary>The last heading without spaces the script wrote: the vCenter its cluster list is under.</summary>
	private string ListedVCenterHeading()
	{
		// The newest remembered heading with no spaces that does not start with "---"; a fixed
		// wording stands in when there is none.
		foreach (var (text, kind) in recent.AsEnumerable().Reverse())
		{
			if (kind == "head" && !text.StartsWith("---") && !text.Contains(' ')) return text.Trim();
		}

		return "this vCenter";
	}

	private Dictionary<string, string> LabelsFor(string prompt, bool again)
	{
		// Cached labels are reused only for the same prompt asked again straight away.
		if (again && labelsLast != null && prompt == labelsLastFor) return labelsLast;
		labelsLast = OptionLabels();
		labelsLastFor = prompt;
		return labelsLast;
	}

	private Dictionary<string, string> OptionLabels()
	{
		var m = new Dictionary<string, string>();
		// Only the lines of the menu just used, as many as it printed, so an answer's wording is
		// its own.
		foreach (var (text, _) in recent.AsEnumerable().Reverse().Take(Math.Min(14, sinceAsk)))
		{
			// Lines are read newest first, at most 14 and at most sinceAsk of them, so an option
			// key keeps the newest label printed for it. "  2) Retry" gives key "2" with label
			// "Retry".
			if (OptionRx.Match(text) is { Success: true } o && !m.ContainsKey(o.Groups[1].Value.ToUpperInvariant()))
			{
				m[o.Groups[1].Value.ToUpperInvariant()] = Short(o.Groups[2].Value.Trim(), 70);
			}
			else if (DashKeyRx.Match(text) is { Success: true } d && !m.ContainsKey(d.Groups[1].Value))
			{
				m[d.Groups[1].Value] = Short(d.Groups[2].Value.Trim(), 70);
			}
		}

		return m;
	}

	private void OnPick(EngineEvent e)
	{
		// Reads a field as text; a field that is not a string is turned into text, and a missing
		// one gives "".
		static string Text(JsonElement row, string name) =>
			row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
			: row.TryGetProperty(name, out var other) ? other.ToString() : "";

		var rows = new List<PickRow>();
		if (e.Raw.TryGetProperty("rows", out var list) && list.ValueKind == JsonValueKind.Array)
		{
			foreach (var r in list.EnumerateArray())
			{
				// A missing or non-integer host count leaves the row's info empty.
				var hosts = r.TryGetProperty("hosts", out var h) && h.TryGetInt32(out var n) ? n : -1;
				rows.Add(new PickRow
				{
					Index = r.GetProperty("i").GetInt32(),
					Name = Text(r, "name"),
					Datacenter = Text(r, "dc"),
					VCenter = Text(r, "vc"),
					Info = hosts >= 0 ? hosts + " hosts" : ""
				});
			}
		}

		// Mode "None" is only a table to show, not a question.
		if (e.Str("mode") == "None")
		{
			Add(e.At, $"The script showed a table: {e.Str("title")} ({rows.Count} rows).", "dim");
			return;
		}

		LastPick = rows;

		if (ScopeQueue.Count > 0)
		{
			var next = ScopeQueue.Dequeue();
			// A queued cluster name is looked up in the same datacenter first, when one is set,
			// then by name alone.
			var p = rows.FirstOrDefault(r => r.Name == next && ScopeDatacenter.Length > 0 && r.Datacenter == ScopeDatacenter)
				?? rows.FirstOrDefault(r => r.Name == next);
			if (p != null)
			{
				ScopeDone.Add(next);
				// The script is answered with the row's own index.
				Outbox.Enqueue((p.Index.ToString(), "the clusters you ticked"));
				Add(e.At, ScopeQueue.Count > 0
					? $"Picked {next} for you, from the clusters you ticked ({ScopeQueue.Count} still to go)."
					: "Picked " + next + " for you, as you ticked it.", "you");
				ResetTilesForCluster(next);
				return;
			}

			// A queued cluster the script no longer lists is dropped, and the list is put to the
			// person instead.
			Add(e.At, next + " is no longer offered by the script, so it was dropped from the queue.", "warn");
		}

		var datacenters = rows.Select(r => r.Datacenter).Where(d => d.Length > 0).Distinct().ToList();
		Add(e.At, $"? {e.Str("title")} ({rows.Count} to choose from{(datacenters.Count > 0 ? ", in " + string.Join(", ", datacenters) : "")})", "ask");
		Question = new Question { Kind = "pick", Title = e.Str("title"), Prompt = e.Str("title"), Rows = rows, Multi = true };
		Headline = "Needs you: pick the cluster";
		Sub = "The script lists " + rows.Count + " clusters. " +
			(Tool.Parallel ? "Tick one, several, or every cluster: each runs in its own copy of the script." : "Pick one, or several to run one after another.");
	}

	/// <summary>Clusters from the last list that are not being worked, done, or waiting already.</summary>
	public List<PickRow> CanQueue() =>
		LastPick.Where(r => r.Name.Length > 0 && r.Name != Cluster && !ScopeDone.Contains(r.Name) && !ScopeQueue.Contains(r.Name))
			.GroupBy(r => r.Name).Select(g => g.First()).ToList();

	/// <summary>
	/// Adds clusters to the set waiting. Only those the script offered last are accepted.
	/// </summary>
	public List<string> QueueMore(IEnumerable<string> names)
	{
		// The offer leaves out clusters with empty names, the one being worked on, those done and
		// those already queued. Names outside it, and repeats in the input, are ignored.
		var offered = CanQueue().Select(r => r.Name).ToHashSet();
		var added = new List<string>();
		foreach (var n in names)
		{
			if (offered.Contains(n) && !added.Contains(n))
			{
				ScopeQueue.Enqueue(n);
				added.Add(n);
			}
		}

		if (added.Count > 0)
		{
			var at = DateTime.Now.ToString("HH:mm:ss");
			// The message says whether the new clusters follow others that were already waiting.
			Add(at, $"You added {string.Join(", ", added)} to this run. {(added.Count == 1 ? "It is" : "They are")} done after {(Cluster.Length > 0 ? Cluster : "the cluster the script is on")}{(ScopeQueue.Count > added.Count ? " and the clusters already waiting" : "")}, one after another.", "you");
		}

		return added;
	}

	/// <summary>
	/// Answers the script's selection question with the ticked rows. The bookkeeping about which
	/// cluster is being worked on, and so where the tiles go, happens here and not in the window.
	/// </summary>
	public string AnswerPick(IReadOnlyList<PickRow> picked)
	{
		// With no rows ticked, an empty answer is returned and nothing changes.
		if (picked.Count == 0) return "";
		var first = picked[0];
		// A full selection takes the place of what was waiting.
		ScopeQueue.Clear();
		// The first ticked row is answered now; the rest are queued in the order ticked, to be
		// picked by OnPick as the script asks again.
		foreach (var p in picked.Skip(1)) ScopeQueue.Enqueue(p.Name);
		ScopeDone.Add(first.Name);
		ResetTilesForCluster(first.Name);
		return first.Index.ToString();
	}

	/// <summary>
	/// Goes up by one on each switch to a picked cluster.
	/// </summary>
	public int ClusterSerial { get; private set; }

	/// <summary>Moves on to the cluster just picked: what the run had already done stays where it was.</summary>
	private void ResetTilesForCluster(string name)
	{
		// clustersBefore grows only when the previous cluster had reported tiles. A first pick
		// with no tiles does not count; a second pick after 4 hosts were reported does.
		Cluster = name;
		ClusterSerial++;
		if (Tiles.Any(t => earlier.Contains(t) == false)) clustersBefore++;
		// Every tile shown so far is marked as earlier; a tile leaves that set once a line or
		// record about it arrives.
		foreach (var t in Tiles) earlier.Add(t);
		clustersWorked.Add(name);
	}

	private IEnumerable<TileVm> InCluster(string cluster)
	{
		// With no cluster known, every tile counts.
		if (cluster.Length == 0) return Tiles;
		return Tiles.Where(t => t.Group.Equals(cluster, StringComparison.OrdinalIgnoreCase) ||
			t.Group.StartsWith(cluster + "  ·  ", StringComparison.OrdinalIgnoreCase));
	}

	public void Tell(string text, string kind = "wait") => Say(DateTime.Now.ToString("HH:mm:ss"), text, kind);
	public void SayTile(TileVm t) => SayStep(t, DateTime.Now.ToString("HH:mm:ss"));

	/// <summary>How many hosts the cluster the script is on at the moment has had reported.</summary>
	public int CurrentCount => Tiles.Count(t => earlier.Contains(t) == false);

	/// <summary>
	/// Counts tiles whose state is exactly the given text.
	/// </summary>
	public int Count(string state) => Tiles.Count(t => t.State == state);

	private string GroupNow(string stage)
	{
		var group = GroupFor(stage);
		// Only patching with a known cluster puts the cluster in the group. In cluster C1, plain
		// hosts go under "C1", and other groups become "C1  ·  " followed by the group.
		if (Tool.Kind != ToolKind.Patching || Cluster.Length == 0) return group;
		return group == "Hosts" ? Cluster : Cluster + "  ·  " + group;
	}

	private void MarkClusterStopped(string why, string at)
	{
		// Tiles still waiting, working or asking in the current cluster are the ones left open.
		var open = InCluster(Cluster).Where(t => t.State is "wait" or "work" or "ask").ToList();
		// A stop with no open tiles is not recorded as a stopped cluster.
		if (open.Count == 0) return;

		foreach (var t in open)
		{
			if (t.State == "wait")
			{
				t.State = "skip";
				t.Status = "Not reached: its cluster stopped";
				SayStep(t, at);
			}
			else
			{
				// The status is copied into the detail before being overwritten, so the last known
				// step stays visible.
				t.Detail = "Stopped at '" + t.Status + "'. Check this host: it may still be in Maintenance mode.";
				t.State = "bad";
				t.Status = "Its cluster stopped here";
				SayStep(t, at);
			}
		}

		StoppedClusters.Add((Cluster, Short(why, 160)));
	}

	public void Answered(string shown)
	{
		Say(DateTime.Now.ToString("HH:mm:ss"), "You answered: " + shown, "you");
		LastHeard = DateTime.Now;
		Question = null;
		Headline = "Carrying on";
		Sub = "";
	}

	public void Pressed(string key, string label) =>
		Say(DateTime.Now.ToString("HH:mm:ss"), "You pressed " + key + ": " + label, "you");

	public void Note(string text, string kind = "dim") => Add(DateTime.Now.ToString("HH:mm:ss"), text, kind);

	/// <summary>
	/// Each call returns the next chosen entry, and an empty string once all have been returned.
	/// </summary>
	public string NextListedVCenter() =>
		vcListed < Choices.VCenters.Count ? Choices.VCenters[vcListed++] : "";

	/// <summary>
	/// Only the last eight remembered lines are searched, with each line trimmed.
	/// </summary>
	public bool RecentHeading(string heading) =>
		recent.AsEnumerable().Reverse().Take(8).Any(r => r.Text.Trim() == heading);

	private void OnRecord(EngineEvent e)
	{
		Records.Add(e.Raw);
		// Keys offered more than 5 seconds before a record are taken as no longer current.
		if (Keys.Count > 0 && (DateTime.Now - keysSeen).TotalSeconds > 5) Keys.Clear();

		// Every record goes to the summary, host or not.
		Summary.Add(new SummaryRow(e.At, e.Str("Stage"), e.Str("Batch"), e.Str("HostName"), e.Str("Action"), e.Str("Result"), e.Str("Details")));

		var stage = e.Str("Stage");
		var host = e.Str("HostName");
		var result = e.Str("Result");
		var action = e.Str("Action");
		var details = e.Str("Details");

		// A Scope record without a host names the cluster in its details.
		if (stage == "Scope" && string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(details)) Cluster = details;
		if (stage == "RunStart") Add(e.At, "Run started: " + details, "dim");
		if (result == "DryRun") Headline = "Dry run: nothing is being changed";
		// With tiles grouped by cluster, a Stop or SafeExit record closes the current cluster's
		// open tiles.
		if (TileGroup == null && Tool.Kind == ToolKind.Patching && (stage is "Stop" or "SafeExit")) MarkClusterStopped(details, e.At);

		// Records without a host change no tile.
		if (string.IsNullOrEmpty(host)) return;

		var t = Tiles.FirstOrDefault(x => x.Name == host);
		if (t == null)
		{
			t = new TileVm(host, TileGroup ?? GroupNow(stage)) { Steps = Tool.Steps.Length - 1 };
			Tiles.Add(t);
		}
		else if (TileGroup == null && GroupFor(stage) != "Hosts" && (t.Group == "Hosts" || t.Group == Cluster))
		{
			// A tile still under the plain or cluster group moves to the group the stage names,
			// such as one of the firmware groups.
			t.Group = GroupNow(stage);
		}

		void S(int step, string state, string status)
		{
			t.Step = step;
			t.State = state;
			t.Status = status;
		}

		// A record about a host makes it count for the current cluster.
		earlier.Remove(t);
		var before = t.Status;
		// Noted before the update, so SayCounts runs only when this record brings the host back.
		var wasBack = t.BackInService || t.State == "dry" && t.Step >= t.Steps;
		t.Stamp = e.At;
		t.Detail = Short(details, 90);
		// These results count as failures in every stage below.
		var failed = result is "Failed" or "Timeout" or "Refused" or "NoPlatform" or "SetAside" or "NoServer";
		var general = false;

		// Step numbers: 0 maintenance, 1 firmware or restart, 2 back, 3 profile check, 4 stuck in
		// maintenance, 5 done.
		switch (stage)
		{
			case "EnterMaintenance":
				if (result is "Entered" or "AlreadyIn")
				{
					S(0, "work", "In Maintenance mode");
					t.Out = true;
				}
				else if (result == "Overridden")
				{
					S(0, "work", "Forced on while evacuating");
					t.Out = true;
				}
				else if (failed)
				{
					S(0, "bad", "Could not enter Maintenance mode");
				}
				break;
			case "IntersightAcceptReboot":
			case "UCSMAcknowledge":
				// A dry run stays at step 0; a skipped firmware step means nothing was staged.
				if (result == "DryRun")
				{
					S(0, "dry", "Dry run: would deploy the firmware");
				}
				else if (result == "Skipped")
				{
					S(0, "skip", "Nothing staged to deploy");
				}
				else if (failed)
				{
					S(1, "bad", "Firmware step failed");
					t.Out = true;
				}
				else
				{
					// Tool id "fw" gets firmware wording; other tools only restart.
					S(1, "work", Tool.Id == "fw" ? "Firmware going on, restarting" : "Restarting");
					t.Out = true;
				}
				break;
			case "Reconnect":
				t.Out = true;
				// The restart action is checked before the results, so restart records never reach
				// the reconnect results.
				if (action.StartsWith("Restart", StringComparison.OrdinalIgnoreCase))
				{
					if (failed) S(1, "bad", "Restart failed");
					else S(1, "work", "Restarting");
				}
				else if (result is "Returned" or "Reconnected")
				{
					S(2, "work", "Back in vCenter, settling");
				}
				else if (result is "NotResponding" or "Disconnected" or "Retrying" or "PlatformRestart")
				{
					// These results keep the tile asking, at step 1, while the host is not back.
					S(1, "ask", "Not back yet");
				}
				else if (failed)
				{
					S(1, "bad", "Did not come back");
				}
				break;
			case "HostProfileComplianceSettle":
				S(3, "work", "Host profile check");
				t.Out = true;
				break;
			case "HostProfileCompliance":
				if (result == "Compliant")
				{
					S(3, "work", "Passed its host profile check");
					t.Out = true;
				}
				else if (result == "Overridden")
				{
					S(3, "work", "Check overridden by you");
					t.Out = true;
				}
				else if (result == "DryRun")
				{
					S(0, "dry", "Dry run: no check issued");
				}
				else
				{
					S(3, "ask", "Did not pass its host profile check");
					t.Out = true;
				}
				break;
			case "ExitMaintenance":
				if (result == "Sent")
				{
					S(5, "done", "Back in service");
					t.Out = false;
				}
				else if (result == "Skipped")
				{
					// Leaving the host in maintenance still counts as done but flags it for
					// attention.
					S(5, "done", "Left in Maintenance mode (setting)");
					t.Out = true;
					t.Attention = true;
				}
				else
				{
					S(4, "bad", "Still in Maintenance mode");
					t.Out = true;
				}
				break;
			case "PostChangeVerification":
			{
				// Flags hosts reported off the target image or unreadable, or with outstanding
				// items other than "None".
				var offTarget = details.Contains("(NOT on target)", StringComparison.OrdinalIgnoreCase) ||
					details.Contains("(unreadable)", StringComparison.OrdinalIgnoreCase);
				var mark = details.LastIndexOf("outstanding:", StringComparison.OrdinalIgnoreCase);
				// 12 is the length of "outstanding:"; "... outstanding: patchA" gives "patchA".
				var outstanding = mark < 0 ? "" : details[(mark + 12)..].Trim();
				var open = outstanding.Length > 0 && !outstanding.Equals("None", StringComparison.OrdinalIgnoreCase);
				if (offTarget || open)
				{
					t.Attention = true;
					// Both problems share the status, each cut to fit.
					t.Status = "Needs attention: " + (offTarget && open ? "not on the target image; " + Short(outstanding, 50)
						: offTarget ? "not on the target image" : Short(outstanding, 70));
					t.Detail = Short(details, 110);
				}
				break;
			}
			case "HostSwapDatastore":
				// The note shown by AttentionSummary is cleared again when the swap location is
				// reported as set.
				if (result is "Failed" or "NotConfirmed")
				{
					t.Attention = true;
					t.Note = "Swap file location not set: set it by hand";
				}
				else if (result is "Set" or "AlreadySet" or "NotFound")
				{
					t.Note = "";
				}
				break;
			case "RollingProgress":
				if (result == "Completed")
				{
					// A dry-run tile finishes at its last step; a working or asking tile is back
					// in service. Other states are left as they are.
					if (t.State == "dry")
					{
						t.Step = t.Steps;
						t.Status = Tool.Id == "fw" ? "Dry run done: would get the new firmware" : "Dry run done: would restart onto the new image";
					}
					else if (t.State is "work" or "ask")
					{
						S(t.Steps, "done", "Back in service");
						t.Out = false;
					}
				}
				else
				{
					general = true;
				}
				break;
			default:
				general = true;
				break;
		}

		// Stages with no rule of their own only exclude a waiting host, reword a waiting status,
		// or mark a failure.
		if (general)
		{
			if (action.StartsWith("Exclude from run", StringComparison.OrdinalIgnoreCase) && t.State == "wait")
			{
				t.State = "skip";
				t.Status = "Left out by the script";
			}
			else
			{
				if (t.State == "wait") t.Status = Short(action + (result.Length > 0 ? ": " + result : ""), 60);
				if (failed) t.State = "bad";
			}
		}

		// A changed status is logged as a step; the counts line follows when the host has just
		// come back.
		if (t.Status != before) SayStep(t, e.At);
		if (!wasBack && (t.BackInService || t.State == "dry" && t.Step >= t.Steps)) SayCounts(e.At);
	}

	/// <summary>
	/// Stages whose names start with these prefixes get their own group; everything else goes under
	/// "Hosts".
	/// </summary>
	private static string GroupFor(string stage)
	{
		if (stage.StartsWith("Intersight", StringComparison.OrdinalIgnoreCase)) return "Intersight";
		if (stage.StartsWith("UCSM", StringComparison.OrdinalIgnoreCase) || stage.StartsWith("Ucs", StringComparison.OrdinalIgnoreCase)) return "UCS Manager";
		return "Hosts";
	}

	private void OnInfo(string text, string at)
	{
		var level = "Info";
		var target = "";
		var message = text;
		// Plain text is kept as the message, with level Info and no target.
		try
		{
			// Text that is not JSON, or JSON that is not an object of text fields, is shown as it is.
			using var doc = JsonDocument.Parse(text);
			var root = doc.RootElement;
			// A field that is not a string makes GetString throw, which the catch below takes.
			level = root.TryGetProperty("Level", out var l) ? l.GetString() ?? "Info" : "Info";
			target = root.TryGetProperty("Target", out var tg) ? tg.GetString() ?? "" : "";
			message = root.TryGetProperty("Message", out var msg) ? msg.GetString() ?? "" : text;
		}
		catch (Exception e) when (e is JsonException or InvalidOperationException)
		{
		}

		// Error maps to bad and Warn to warn; any other level is info.
		Add(at, (target.Length > 0 ? target + ": " : "") + message, level == "Error" ? "bad" : level == "Warn" ? "warn" : "info");

		// Only the ClusterImage tool turns these messages into tiles, and only when they name a
		// target.
		if (Tool.Kind != ToolKind.ClusterImage || target.Length == 0) return;

		// A connection message names the server that later tiles are grouped under.
		if (message.StartsWith("Connected ("))
		{
			VCenter = target;
			return;
		}

		// Upload, depot and bundle messages are logged but make no tile.
		if (message.StartsWith("Upload", StringComparison.OrdinalIgnoreCase) ||
			message.StartsWith("Depot", StringComparison.OrdinalIgnoreCase) ||
			message.StartsWith("Bundle")) return;

		var t = Tiles.FirstOrDefault(x => x.Name == target);
		if (t == null)
		{
			// Tiles go under the connected server, or "Clusters" before any connection.
			t = new TileVm(target, VCenter.Length > 0 ? VCenter : "Clusters") { Steps = Tool.Steps.Length - 1 };
			Tiles.Add(t);
		}

		t.Stamp = at;
		t.Detail = Short(message, 90);

		// Staged fills the tile to step 4 as done. Other known prefixes skip or start a tile, and
		// any other error marks it failed.
		if (message.StartsWith("Staged"))
		{
			t.Step = 4;
			t.State = "done";
			t.Status = "Desired image set";
		}
		else if (message.StartsWith("Not vLCM-image-managed"))
		{
			t.State = "skip";
			t.Status = "Not image-managed, skipped";
		}
		else if (message.StartsWith("Operator declined"))
		{
			t.State = "skip";
			t.Status = "You said no";
		}
		else if (message.StartsWith("Removing pre-existing"))
		{
			t.Step = 1;
			t.State = "work";
			t.Status = "Clearing an old draft";
		}
		else if (level == "Error")
		{
			t.State = "bad";
			t.Status = "Failed";
		}
	}

	private void OnEnd(int code, string at)
	{
		// A held prompt's menu is dropped; otherwise an unanswered menu is logged with learning.
		if (HeldPrompt != null) menu.Clear();
		else FlushMenu(true);

		// A line still waiting for its end is logged as info.
		if (partial.Length > 0)
		{
			Add(at, partial, "info");
			partial = "";
		}

		FlushBlank();
		Question = null;
		Keys.Clear();
		Notice = "";

		// Any of these markers in the log means a safe stop, whatever the exit code.
		var safe = Log.Any(l => l.Text.Contains("SAFE EXIT REQUESTED") || l.Text.Contains("controlled checkpoint") || l.Text.Contains("STOPPED SAFELY"));

		if (Phase != "failed")
		{
			// A safe stop wins over the exit code; otherwise 0 is done and anything else failed.
			Phase = safe ? "stopped" : code == 0 ? "done" : "failed";
			Headline = Phase switch
			{
				"stopped" => "Stopped safely",
				"done" => "Finished",
				_ => "The script ended with exit code " + code
			};

			// Dry-run tiles at their last step count with hosts back in service.
			var back = InService + Tiles.Count(t => t.State == "dry" && t.Step >= t.Steps);
			// Picked clusters are counted by name. Without picks, the count is clustersBefore plus
			// one when the current cluster reported tiles.
			var clusters = clustersWorked.Count > 0 ? clustersWorked.Count : clustersBefore + (CurrentCount > 0 ? 1 : 0);
			var across = clusters <= 1 ? "" : $" across {clusters} clusters";
			var would = Count("dry");
			var already = Tiles.Count(t => t.State == "done" && t.Status == "Already on the image");
			var changed = Tiles.Count(t => t.Status == "Changed and checked");
			var failed = Count("bad");
			var thing = Choices.Job == "hosts" ? "host" : "rule";
			// The noun follows the job: "host" for the hosts job, "rule" otherwise; 1 gives "1
			// host", 2 gives "2 hosts".
			string N(int q) => $"{q} {thing}{(q == 1 ? "" : "s")}";

			if (Tool.Kind == ToolKind.AutoDeploy && Phase == "done" && failed > 0) Headline = "Finished, " + N(failed) + " failed";

			// VcUpgrade ends here with its own headline and still logs the finishing line.
			if (Tool.Kind == ToolKind.VcUpgrade)
			{
				EndVc(code);
				Add(at, "The script has finished (exit code " + code + ").", "dim");
				return;
			}

			if (Tool.Kind == ToolKind.AutoDeploy)
			{
				Sub = Choices.Live
					? $"{N(changed)} changed and checked, {already} already on {Choices.Image}" + (failed > 0 ? $", {failed} failed." : ".")
					: $"Preview: {N(would)} would change, {already} already on {Choices.Image}. Nothing was changed.";
			}
			else if (Tool.Kind != ToolKind.Patching)
			{
				// For the remaining image tool, tiles that are done are counted as clusters given
				// the new image.
				Sub = Choices.Live
					? $"{DoneCount} cluster{(DoneCount == 1 ? "" : "s")} given the new desired image."
					: "Plan only (-WhatIf). Nothing was changed.";
			}
			else
			{
				Sub = Choices.Live
					? $"{back} host{(back == 1 ? "" : "s")} back in service{across}."
					: $"{back} host{(back == 1 ? "" : "s")} checked in a dry run{across}. Nothing was changed.";
			}

			// Hosts flagged for attention change the headline of a finished patching run.
			if (Tool.Kind == ToolKind.Patching && Phase == "done" && AttentionCount > 0)
			{
				Headline = "Finished: " + AttentionWords;
				Sub = Sub + " " + AttentionSummary();
			}

			if (Tool.Kind == ToolKind.Patching && StoppedClusters.Count > 0)
			{
				if (Phase == "done")
				{
					var stopped = $"{StoppedClusters.Count} cluster{(StoppedClusters.Count == 1 ? "" : "s")} stopped";
					// "Finished" becomes "Finished: 2 clusters stopped"; any other headline has
					// the count appended.
					Headline = Headline == "Finished" ? "Finished: " + stopped : Headline + ", " + stopped;
				}

				// Each stopped cluster is listed with its reason, or as "The cluster" when it had
				// no name.
				Sub = Sub + " " + string.Join(" ", StoppedClusters.Select(c => (c.Name.Length > 0 ? c.Name : "The cluster") + " stopped: " + c.Why));
			}
		}

		// Logged for every run that is not VcUpgrade, including one that had already failed.
		Add(at, "The script has finished (exit code " + code + ").", "dim");
	}

	private void EndVc(int code)
	{
		var upgraded = Tiles.Count(t => t.State == "done");
		var all = Tiles.Count;

		if (!Choices.Live)
		{
			// In a dry run, each waiting or dry tile is judged by its pre-upgrade findings: any
			// error marks it bad, warnings are counted, and none means ready.
			foreach (var vc in Tiles.Where(t => t.State is "wait" or "dry"))
			{
				var (errors, warnings) = vcFindings.TryGetValue(vc.Name, out var found) ? found : (0, 0);
				vc.Step = 0;
				vc.State = errors > 0 ? "bad" : "dry";
				vc.Status = errors > 0 ? $"A real run would stop: {errors} error(s)" : warnings > 0 ? $"Ready, {warnings} warning(s)" : "Ready";
				SayStep(vc, DateTime.Now.ToString("HH:mm:ss"));
			}

			Headline = code == 0 ? "Dry run passed" : "The dry run says a real run would stop";
			Sub = code == 0
				? "A real run may go ahead within 24 hours, with the same vCenters, ISO and log folder. Nothing was changed apart from SSH, turned on for the checks and off again."
				: "See the errors on the tiles and in the log. Nothing was changed apart from SSH, turned on for the checks and off again.";
			return;
		}

		// A live run is summed up from the RESULT line; any other result names the first failed
		// tile, if there is one.
		Headline = VcResult switch
		{
			"Upgraded" => $"All {all} vCenters upgraded",
			"StoppedSafely" => "Stopped safely",
			"RolledBack" => $"Cancelled and rolled back: all {all} vCenters are on the first snapshot",
			_ => "Stopped: " + (Tiles.FirstOrDefault(t => t.State == "bad")?.Name ?? "the run did not go ahead")
		};

		Sub = VcResult switch
		{
			"Upgraded" => "The ISO is unmounted and SSH turned off as the script reports in the log. The snapshots are kept.",
			"StoppedSafely" => $"{upgraded} of {all} upgraded. Run again with Resume to carry on.",
			"RolledBack" => "Every vCenter was reverted to the first snapshot of this upgrade and powered on again. The log says whether the check after the power-on passed. Nothing is left to resume; the snapshots are kept; SSH is left on; a new upgrade needs a new dry run.",
			_ => upgraded <= 0 && !Tiles.Any(t => t.State == "bad")
				? "Nothing was shut down. The reason is in the log."
				: $"{upgraded} of {all} upgraded. Fix the problem in the log, then run again with Resume."
		};
	}

	/// <summary>
	/// With n of 90, a 100-character text keeps 89 characters and an ellipsis, 90 in all.
	/// </summary>
	private static string Short(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;

	private static readonly Regex MaintenanceAskRx = new("Requesting Maintenance mode for '([^']+)'");
	/// <summary>
	/// A leading number with an optional decimal part and optional dot, then the heading text.
	/// </summary>
	private static readonly Regex VcPhaseRx = new(@"^(\d(?:\.\d+)?)\.?\s+(.+)$");
	/// <summary>
	/// Groups are round, total and node name.
	/// </summary>
	private static readonly Regex VcRoundRx = new(@"^7\.\d+ Round (\d+) of (\d+): (\S+)");
	private static readonly Regex VcRunsRx = new(@"^(\S+) runs vCenter Server (\S+) build (\S+)");
	private static readonly Regex VcPlanRx = new(@"^\d+\. (\S+)\s+\(VM .+? on .+?\)\s+(.+)$");
	/// <summary>
	/// Groups are level, message and the comma-separated names in the final brackets.
	/// </summary>
	private static readonly Regex VcFindingRx = new(@"^\[(Error|Warning|Info)\s*\]\s+(.+?)\s+\(([^()]*)\)$");
	private static readonly Regex VcResultRx = new(@"^RESULT: (\w+) \(exit code (\d+)\)");
	/// <summary>
	/// The optional bracket at the end becomes group 3 or 4 in these patterns, shown through Extra.
	/// </summary>
	private static readonly Regex AdNoChange = new(@"^NO CHANGE\s+(\S+)\s+(.+?)(?:\s+\[(.*)\])?$");
	private static readonly Regex AdWould = new(@"^WOULD CHANGE\s+(\S+)\s+(.+?) -> (\S+)(?:\s+\[(.*)\])?$");
	private static readonly Regex AdChanging = new(@"^CHANGING\s+(\S+)\s+(.+?) -> (\S+)(?:\s+\[(.*)\])?$");
	private static readonly Regex AdChangingRule = new(@"^CHANGING: '(.+?)' from '(.*?)' to '(.*?)'\.?$");
	private static readonly Regex AdVerifiedRule = new(@"^VERIFIED: '(.+?)' is active at order (\d+) with '(.*?)'\.?$");
	private static readonly Regex AdVerifiedHost = new(@"^VERIFIED\s+(\S+)\s+(.+)$");
	/// <summary>
	/// Two or more spaces after FAILED tell a host line apart from "FAILED: " followed by a reason.
	/// </summary>
	private static readonly Regex AdFailedHost = new(@"^FAILED\s{2,}(\S+)\s+(.+)$");
	private static readonly Regex AdFailed = new("^FAILED: (.+)$");
	/// <summary>
	/// Matches regardless of case, and the key is raised to upper case when added.
	/// </summary>
	private static readonly Regex PressRx = new(@"\bpress ([A-Z]) to ([^,.]+?)(?=,| or |\.|$)", RegexOptions.IgnoreCase);
	/// <summary>
	/// No case option here, so only a capital letter after a comma or "or" is taken as a key.
	/// </summary>
	private static readonly Regex AndRx = new(@"(?:,|\bor)\s+([A-Z]) to ([^,.]+?)(?=,| or |\.|$)");
	private static readonly Regex DashKeyRx = new(@"^\s{2,}([A-Z]) - (.+)$");
	/// <summary>
	/// Only a bracket at the very end of the prompt is read, with trailing spaces allowed.
	/// </summary>
	private static readonly Regex BracketRx = new(@"\[([^\]]+?)\]\s*$");
	/// <summary>
	/// One or two digits, or a capital letter, followed by "." or ")" and the label.
	/// </summary>
	private static readonly Regex OptionRx = new(@"^\s*([0-9]{1,2}|[A-Z])[.)]\s+(.+)$");
}
