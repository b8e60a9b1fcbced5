namespace Obletia.App;

/// <summary>Which engine this window works off (see <see cref="EngineHost.Mode"/>).</summary>
public enum EngineMode
{
    /// <summary>An engine this app started itself, or one already running at the default address.</summary>
    Own,
    /// <summary>The Windows background service's engine, over its named pipe.</summary>
    Service,
    /// <summary>The service is configured but can't be reached: this window only views.</summary>
    ViewerOnly,
}
