namespace Obletia.App;

/// <summary>The facts the diagnostics panel shows — a plain class of names, not handles.</summary>
public sealed class DiagFacts
{
    public bool Windows { get; set; }
    public bool ServiceInstalled { get; set; }
    /// <summary>
    /// Free-form text; these are the values the panel expects, not an enforced set.
    /// </summary>
    public string? ServiceState { get; set; }        // running / stopped / not installed
    public string? StartType { get; set; }           // automatic-delayed / automatic / manual
    public bool PersonalPolicy { get; set; }
    public bool ManagedPolicy { get; set; }
    public string? SupervisorState { get; set; }     // absent / missing / missing-command / healthy
    public string? SupervisorWhy { get; set; }       // human version, when not healthy
    public string? SupervisorPersonal { get; set; }
    /// <summary>
    /// A long, unlike the uint sessions below, so a value from the helper's own report fits without
    /// conversion.
    /// </summary>
    public long? HelperSession { get; set; }         // the helper's session, newest handoff
    public string? LastExit { get; set; }
    /// <summary>
    /// Zero when the process's session could not be read.
    /// </summary>
    public uint OwnSession { get; set; }
    /// <summary>
    /// Null when the console session is unknown or not on Windows.
    /// </summary>
    public uint? ConsoleSession { get; set; }
    public string? PipeError { get; set; }
    public string? PipeRefused { get; set; }         // the expected third mode (0.7.12)
    public string? PipeRefusedReason { get; set; }
    /// <summary>
    /// True when the pipe answered at all, with Refused and Error both empty.
    /// </summary>
    public bool PipeAnswersPassword { get; set; }
    public EngineMode Mode { get; set; }
    public string? ModeReason { get; set; }
}
