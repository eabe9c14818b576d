namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// Движок WireGuard недоступен или не отвечает (например, интерфейс не готов к UAPI-запросу).
/// </summary>
public sealed class VpnEngineUnavailable : Exception
{
    /// <summary>
    /// Thrown by the UAPI client when its own deadline expires, not when the caller cancels.
    /// </summary>
    public VpnEngineUnavailable(string message)
        : base(message)
    {
    }
}
