/*
 * Holds one run's picks; the automatic answers in Tools read them, e.g. Live makes the run mode
 * reply "1" instead of "2", and a non-empty Image answers the image profile prompt.
 */
namespace Dordatra.Model;

/// <summary>What the user picked for one run</summary>
public sealed class RunChoices
{
    public bool Live { get; set; }
    public bool SingleHost { get; set; }
    public bool OneCluster { get; set; }
    public bool StopBeforeHosts { get; set; }
    public bool CancelledBeforeHosts { get; set; }
    public bool Associate { get; set; }
    public List<string> VCenters { get; set; } = [];
    public string Job { get; set; } = "";
    public string Target { get; set; } = "";
    public string Image { get; set; } = "";
    public List<string> Nodes { get; set; } = [];
    public string LogFolder { get; set; } = "";
    public int AtOnce { get; set; } = 1;
    public bool Restart { get; set; } = true;
}
