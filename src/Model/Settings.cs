/*
 * Keeps the toolkit settings as indented JSON in toolkit.json beside the executable. Load falls
 * back to defaults when the file is missing, unreadable or null, and Save ignores write errors.
 * Script paths are stored per tool kind, with AutoDeploy split by job into a host script and a
 * rule script. ScriptFor reads them through Found, which prefers an existing rooted path, then a
 * file of that name in the scripts folder, and otherwise returns the text as typed.
 */
using System.IO;
using System.Text.Json;

namespace Dordatra.Model;

public sealed class Settings
{
    public bool ImageCheckTest { get; set; }

    static string FilePath => Path.Combine(AppContext.BaseDirectory, "toolkit.json");

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static Settings Load()
    {
        // A file holding just null also gives defaults, and properties absent from the JSON keep
        // their initializer values.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) { _ = ex; }
        return new();
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Opts)); }
        catch (Exception ex) { _ = ex; }
    }

    public string ScriptFor(ToolDef t, string job = "")
    {
        // Kinds not listed, such as Patching, use AutoDeployScript. Job matters only for
        // AutoDeploy, where "hosts" picks the host script and anything else, including the empty
        // default, picks the rule script.
        string s = t.Kind switch
        {
            ToolKind.ClusterImage => ClusterImageScript,
            // several scripts, and the tab may be open for the host one or the rules one
            ToolKind.AutoDeploy => job == "hosts" ? AutoDeployHostScript : AutoDeployRuleScript,
            ToolKind.VcUpgrade => VcUpgradeScript,
            _ => AutoDeployScript,
        };
        return Found(s);
    }

    public void SetScript(ToolDef t, string job, string path)
    {
        // Uses the same mapping as ScriptFor, so a path set here is the one read back. It stores
        // the raw path without resolving it.
        if (t.Kind == ToolKind.ClusterImage) ClusterImageScript = path;
        else if (t.Kind == ToolKind.AutoDeploy) { if (job == "hosts") AutoDeployHostScript = path; else AutoDeployRuleScript = path; }
        else if (t.Kind == ToolKind.VcUpgrade) VcUpgradeScript = path;
        else AutoDeployScript = path;
    }

    /// <summary>The scripts folder, wherever this build runs from</summary>
    public static string ScriptsFolder
    {
        get
        {
            // Tries scripts beside the executable, then one and two levels up, and returns the
            // first that exists. If none exists, it returns the first candidate even though that
            // folder is absent.
            foreach (string c in new[] { "scripts", Path.Combine("..", "scripts"), Path.Combine("..", "..", "scripts") })
            {
                string p = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, c));
                if (Directory.Exists(p)) return p;
            }
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "scripts"));
        }
    }

    /// <summary>The saved value, or the file by name in the scripts folder, or as typed</summary>
    static string Found(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // A rooted path that exists wins. Otherwise only the file name is kept and looked for in
        // ScriptsFolder, so the default Set-ClusterImageFromUpload.ps1 resolves there. If both
        // fail, the original string comes back unchanged.
        if (Path.IsPathRooted(path) && File.Exists(path)) return path;
        string inFolder = Path.Combine(ScriptsFolder, Path.GetFileName(path));
        return File.Exists(inFolder) ? inFolder : path;
    }

    /// <summary>
    /// The defaults are bare file names, so they resolve through ScriptsFolder until a path is
    /// saved.
    /// </summary>
    public string AutoDeployScript { get; set; } = "Invoke-AutoDeployFirmwareBatchControl.ps1";
    public string ClusterImageScript { get; set; } = "Set-ClusterImageFromUpload.ps1";
    public string AutoDeployRuleScript { get; set; } = "Set-AutoDeployRuleImage.ps1";
    public string AutoDeployHostScript { get; set; } = "Set-BulkVMHostAutoDeployImage.ps1";
    public string VcUpgradeScript { get; set; } = "Invoke-VvfVCenterUpgrade.ps1";
    public List<string> RecentVCenters { get; set; } = [];

    public string PowerShell { get; set; } = "";
    public string LookupModules { get; set; } = "";
    public string LookupCredential { get; set; } = "";
    public bool DrsCheck { get; set; } = true;

    public int ClustersAtOnce { get; set; } = 8;

    public string DrsFake { get; set; } = "";

    public bool HostReconnect { get; set; } = true;
    public string ReconFake { get; set; } = "";
    public string ReconTiming { get; set; } = "";

    /// <summary>Compare each host's image with its cluster's after patching</summary>
    public bool HostImageCheck { get; set; } = true;

    // Per-tool remembered extended parameters: "tool id/job" -> field key -> value.
    public Dictionary<string, Dictionary<string, string>> ScriptParams { get; set; } = [];
}
