/*
 * Plain data shapes for unattended access: UnattendedInfo, carried on HostStatus.Unattended,
 * bundles the switch state with lists of PasswordEvent and TrustedDevice rows, while
 * PasswordRequest stands on its own.
 */
namespace Obletia.Core;

/// <summary>The host's unattended-access state: the password switch, its lockout, and the
/// recent password attempts and trusted devices.</summary>
public sealed class UnattendedInfo
{
    public bool Enabled { get; set; }
    public long Created { get; set; }
    public long Changed { get; set; }
    public bool SwitchOn { get; set; }
    public int Locked { get; set; }
    public bool Elsewhere { get; set; }
    public bool Owner { get; set; }
    /// <summary>
    /// Starts at 10 on a new instance, so a reader that never sets it still has a minimum length to
    /// apply.
    /// </summary>
    public int MinLength { get; set; } = 10;
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them without a null check
    /// unless null is assigned.
    /// </summary>
    public List<PasswordEvent> Recent { get; set; } = new();
    public List<TrustedDevice> Trusted { get; set; } = new();
}

public sealed class TrustedDevice
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Verified { get; set; }
    public long Added { get; set; }
    public long Expires { get; set; }
    public long LastUsed { get; set; }
}

public sealed class PasswordEvent
{
    public long Time { get; set; }
    /// <summary>
    /// Result is free text; this class enforces no fixed set of values.
    /// </summary>
    public string Result { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Verified { get; set; }
    public string? Address { get; set; }
    public string? Detail { get; set; }
}

public sealed class PasswordRequest
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public string? DorbenorId { get; set; }
    public int Left { get; set; }
    public bool CanAsk { get; set; }
    public bool Wrong { get; set; }
    public int Locked { get; set; }
    public bool LockedAll { get; set; }
}
