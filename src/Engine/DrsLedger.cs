using System.IO;
using System.Text.Json;

namespace Dordatra.Engine;

public static class DrsLedger
{
    // Two apps can write at once. A tool killed mid-write leaves a file it can never read again.
    // Set aside the file that could not be read, and say so afterwards.
    const string AsidePrefix = "drs-changed.unreadable-";
    // When the unreadable file could only be copied aside, it stays in place. Remember which
    // contents were copied so the same file is not copied again on every read.
    static string copiedAside = "";

    // A vCenter+cluster alone could match any user's earlier line under this account — bound it to this session.
    public static string RunId { get; set; } = "";
    /// <summary>
    /// Host names compare case-insensitively, but the run must match exactly. A line with no Run
    /// counts as "", so it matches only while RunId is also empty.
    /// </summary>
    static bool Mine(Entry e, string vcenter, string cluster)
        => e.VCenter.Equals(vcenter, StringComparison.OrdinalIgnoreCase) &&
           e.Cluster.Equals(cluster, StringComparison.OrdinalIgnoreCase) &&
           (e.Run ?? "") == RunId;

    public record Entry(string VCenter, string Cluster, string Was, string At,
        List<string>? Rules = null, string? Run = null, bool PutBack = false, List<string>? Vms = null);

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveDor");
    public static string FilePath => Path.Combine(Folder, "drs-changed.json");

    static T Locked<T>(Func<bool, T> work)
    {
        // A mutex serialises the read-modify-write between instances. Prefer the machine-wide
        // name and fall back to the session-local one; if it cannot be had in time, the work
        // is told it is not locked.
        Mutex? m = null; var own = false;
        try
        {
            // Only letters and digits of the user name go into the name, so each account gets its
            // own mutex and the name stays valid.
            string self = new(Environment.UserName.Where(char.IsLetterOrDigit).ToArray());
            try { m = new Mutex(false, @"Global\DordatraDrsNote-" + self); }
            catch (Exception) { try { m = new Mutex(false, @"Local\DordatraDrsNote-" + self); } catch (Exception) { } }
            if (m != null) try { own = m.WaitOne(TimeSpan.FromSeconds(2)); } catch (AbandonedMutexException) { own = true; } catch (Exception) { }
            // A timed-out wait reports false and callers back off. If no mutex could be made at
            // all, the work runs as if locked. An abandoned mutex counts as owned.
            return work(own || m == null);
        }
        finally { if (own) try { m!.ReleaseMutex(); } catch (Exception) { } m?.Dispose(); }
    }

    static List<Entry>? ReadFile()
    {
        // A missing file is an empty list, never an unreadable one.
        if (!File.Exists(FilePath)) return new List<Entry>();
        string body = "";
        // Four attempts with 120 ms between them, so about 360 ms of waiting before giving up.
        for (int tries = 1; ; tries++)
        {
            try { body = File.ReadAllText(FilePath); break; }
            // Discarded between the check and the read: nothing to keep.
            catch (FileNotFoundException) { return new List<Entry>(); }
            // Still locked (backup reading it, sync client): nothing lost, read it next time.
            catch (Exception) when (tries < 4) { Thread.Sleep(120); }
            // Still locked after a few tries: treat it as present but unreadable rather than empty.
            catch (Exception) { return null; }
        }
        // A file holding JSON null also reads as empty.
        try { return JsonSerializer.Deserialize<List<Entry>>(body) ?? new List<Entry>(); }
        catch (Exception)
        {
            // A copy leaves the original in place: don't set the same contents aside again.
            // Last-write time and length keep the check cheap.
            string contentKey = "";
            // If the timestamp cannot be read, the key stays empty and never matches, so the file
            // is copied aside again.
            try { contentKey = File.GetLastWriteTimeUtc(FilePath).Ticks + "/" + body.Length; } catch (Exception) { }
            // Contents already copied aside read as empty, with no new copy.
            if (contentKey.Length > 0 && contentKey == copiedAside) return new List<Entry>();
            string aside = Path.Combine(Folder, $"{AsidePrefix}{DateTime.Now:yyyyMMdd-HHmmss-fff}");
            string asidePath = aside + ".json";
            // Try -2 up to -99. A name whose ".seen.json" form exists is skipped too, so a later
            // MarkSeen does not overwrite an acknowledged file.
            for (int n = 2; n < 100 && (File.Exists(asidePath) || File.Exists(SeenName(asidePath))); n++) asidePath = $"{aside}-{n}.json";
            try
            {
                File.Move(FilePath, asidePath);           // rename; safe while the writer still holds the file open
                movedAside = asidePath;
            }
            catch (Exception)
            {
                // Some other app still holds it, so the rename is refused: set a copy aside instead.
                // Neither could be made: the file stays unreadable, and is not overwritten.
                try { File.Copy(FilePath, asidePath); movedAside = asidePath; copiedAside = contentKey; }
                catch (Exception) { movedAside = ""; return null; }
            }
            return new List<Entry>();
        }
    }

    static bool WriteFile(List<Entry> list)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // An empty list deletes the file instead of writing "[]". ReadFile treats a missing
            // file as empty anyway.
            if (list.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return true; }
            // Never in place: a crash or sync client catching the file mid-write leaves
            // unreadable JSON, and the next pass sets it aside as "forgotten notes".
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            // Replaces the target in one rename, so readers see the old file or the new one, never
            // half of either.
            File.Move(tmp, FilePath, true);
            return true;
        }
        catch (Exception) { return false; }   // a clear that could not persist is not a clear
    }

    /// <summary>
    /// Read-only, so a timed-out lock or unreadable file just shows as empty.
    /// </summary>
    public static List<Entry> Read() => Locked(_ => ReadFile() ?? new List<Entry>());

    // A mutation that could not be READ must not proceed as if the file were empty — it would
    // write back only this line and delete the others along with the file it overwrote.
    public static bool Add(string vcenter, string cluster, string was, IReadOnlyList<DrsRule>? rules = null,
        IReadOnlyList<DrsVm>? vms = null)
        => Locked(locked => {
            if (!locked) return false;
            var list = ReadFile(); if (list == null) return false;
            // Keeps at most one line per cluster per run. A second Add replaces the first.
            list.RemoveAll(e => Mine(e, vcenter, cluster));
            // Minute precision, local time. Forget matches on this text.
            list.Add(new Entry(vcenter, cluster, was, DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                rules != null && rules.Count > 0 ? rules.Select(r => r.Name + " (" + r.Kind + ")").ToList() : null,
                RunId, false,
                vms != null && vms.Count > 0 ? vms.Select(v => v.Name + " (" + v.WasWords + ")").ToList() : null));
            return WriteFile(list);
        });

    // The rules are back to their original setting: this line now describes a state that no
    // longer exists, so it must not keep warning at close or after a crash.
    public static void MarkPutBack(string vcenter, string cluster)
        => Locked(locked => {
            if (!locked) return false;
            var list = ReadFile(); if (list == null) return false;
            int i = list.FindIndex(e => Mine(e, vcenter, cluster));
            // No matching line means nothing to change, which counts as success.
            if (i < 0) return true;
            list[i] = list[i] with { PutBack = true };
            return WriteFile(list);
        });

    // Used after a put-back has been verified: the exact line whose setting is now back
    // is no longer exposed to a force-stop, so clearing it is right.
    public static void Remove(string vcenter, string cluster)
        => Locked(locked => {
            if (!locked) return false;
            var list = ReadFile(); if (list == null) return false;
            // Writes only when something was removed.
            return list.RemoveAll(e => Mine(e, vcenter, cluster)) == 0 || WriteFile(list);
        });

    // Forget only the notes that were SHOWN, not everything: a DRS change can complete in
    // another instance while this window sits open, and that line must survive until it is
    // seen. Removal stays under unreadable-file refusal.
    public static void Forget(IReadOnlyList<Entry> shown)
        => Locked(locked => {
            if (!locked || shown.Count == 0) return false;
            var list = ReadFile(); if (list == null) return false;
            // Exact-case match including At, so a newer line for the same cluster and run
            // survives.
            return list.RemoveAll(e => shown.Any(s => s.VCenter == e.VCenter && s.Cluster == e.Cluster && s.At == e.At && s.Run == e.Run)) == 0
                || WriteFile(list);
        });

    static string? movedAside;
    /// <summary>
    /// Null means nothing was set aside since the last call. "" means setting aside failed. The
    /// value is handed out once.
    /// </summary>
    public static string? TakeMovedAside() { var m = movedAside; movedAside = null; return m; }

    // Every file set aside — more than one before anyone sees it keeps only the last.
    public static List<string> UnreadableNotes()
    {
        // Names carry a yyyyMMdd-HHmmss-fff stamp, so path order is time order. Acknowledged files
        // are left out.
        try { return Directory.Exists(Folder) ? Directory.GetFiles(Folder, AsidePrefix + "*.json").Where(p => !p.EndsWith(SeenSuffix, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p).ToList() : new(); }
        catch (Exception) { return new List<string>(); }
    }

    const string SeenSuffix = ".seen.json";
    // Renamed, never deleted: the file is the evidence of what the last write lost.
    // The rename doubles as the acknowledgement.
    public static void MarkSeen(string path) { try { File.Move(path, SeenName(path), true); } catch (Exception) { } }
    // Anything not named ".json" just gets the suffix appended.
    public static string SeenName(string path) => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? path[..^".json".Length] + SeenSuffix : path + SeenSuffix;
}
