namespace Obletia.Core;

/// <summary>One computer under a Obletia enrolment: what businessd reported (the live
/// ENDPOINT id and its dial string), what the backend has recorded about it, and whether
/// it is running right now.</summary>
public sealed class ManagedDevice
{
    /// <summary>Backend device id.</summary>
    public string Id { get; set; } = "";

    /// <summary>The Obletia ID - the handle the people see and say; the ENDPOINT id stays
    /// underneath for the wire. Empty until one has been issued.</summary>
    public string DorbenorId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Group { get; set; } = "";
    public string Os { get; set; } = "";

    /// <summary>The businessd build that posted the beat.</summary>
    public string Version { get; set; } = "";

    /// <summary>The live id and its ENDPOINT dial string.</summary>
    public string Endpoint { get; set; } = "";
    public string Pub { get; set; } = "";

    public string LastUser { get; set; } = "";
    public bool Online { get; set; }
    /// <summary>
    /// Unix seconds of the last beat. Online is the backend's own verdict and is not computed from
    /// this value.
    /// </summary>
    public long LastSeen { get; set; }

    /// <summary>Who answers for this computer as a CLIENT: the account assigned to it, when
    /// there is one. Empty means no account.</summary>
    public string Client { get; set; } = "";
    /// <summary>
    /// Pairs with Client. Empty when no account is assigned.
    /// </summary>
    public string ClientId { get; set; } = "";
}

/// <summary>An account the site may offer for client sessions.</summary>
public sealed class DeviceClient
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>What the Computers page loads: the known groups and every device the
/// businesses have seen, online or not.</summary>
public sealed class DeviceList
{
    public string Company { get; set; } = "";
    /// <summary>
    /// Every collection defaults to empty, never null, so a page with no devices renders as empty.
    /// </summary>
    public List<string> Groups { get; set; } = new();
    public List<DeviceClient> Clients { get; set; } = new();
    public List<ManagedDevice> Devices { get; set; } = new();
}

public sealed class DeviceStatus
{
    public bool Enrolled { get; set; }
    public string? Status { get; set; }
    public string? Company { get; set; }
    public string? Group { get; set; }
    public string? Device { get; set; }
    /// <summary>
    /// This number only ever increases. Compare it against the last applied sequence to skip a
    /// policy that has already been applied.
    /// </summary>
    public long PolicySeq { get; set; }
    /// <summary>Keep This Computer On: whether the sleep forbid is actually up right now.</summary>
    public bool KeepOn { get; set; }
    /// <summary>How many technicians are signed in for the site.</summary>
    public int Technicians { get; set; }
    /// <summary>What outward assignment means for the client field.</summary>
    public string? Managed { get; set; }
    /// <summary>The last sign-in failure's own words.</summary>
    public string? Error { get; set; }
}
