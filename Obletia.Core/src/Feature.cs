namespace Obletia.Core;

/// <summary>
/// Names of the agent's protocol <c>Features</c> -- the capabilities a
/// ViewerHost's Hello and HealthReport list, so a viewer knows what it
/// may ask of each computer and why a control is off when it is.
/// </summary>
/// <remarks>
/// One definition used by the viewer and the host, so the two cannot
/// disagree about a name.
/// </remarks>
public static class Feature
{
    /// <summary>
    /// Each value is the exact name listed in Hello and HealthReport, so changing one stops
    /// matching hosts that send the old name.
    /// </summary>
    public const string ClipImage = "clip-image";
    public const string Blank = "blank";
    public const string Monitors = "monitors";
    public const string Wake = "wake";
    public const string Resolution = "resolution";
}
