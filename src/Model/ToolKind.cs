namespace Dordatra.Model;

/// <summary>
/// The four tools on the launcher, in order.
/// </summary>
public enum ToolKind { Patching, ClusterImage, AutoDeploy, VcUpgrade }
