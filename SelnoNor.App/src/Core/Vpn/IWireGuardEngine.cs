namespace SelnoNor.App.Core.Vpn;

/// <summary>Сетевое состояние VPN-движка.</summary>
public enum VpnConnectionState { Disconnected, Connecting, Connected, Disconnecting, Error }

/// <summary>
/// Контракт системного VPN-движка WireGuard.
/// </summary>
public interface IWireGuardEngine
{
    /// <summary>
    /// Current state of the tunnel; Error is a separate state from Disconnected.
    /// </summary>
    VpnConnectionState State { get; }
    /// <summary>
    /// Brings up the tunnel described by the spec; DisconnectAsync below tears it down.
    /// </summary>
    Task ConnectAsync(WireGuardTunnelSpec spec, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>Сырые счётчики байтов интерфейса (исходящие/входящие).</summary>
    Task<VpnTraffic> GetStatisticsAsync(CancellationToken ct = default);
    /// <summary>Живой ли туннель.</summary>
    Task<bool> IsAliveAsync(CancellationToken ct = default);
}
