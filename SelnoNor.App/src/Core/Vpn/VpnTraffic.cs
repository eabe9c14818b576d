namespace SelnoNor.App.Core.Vpn;

/// <summary>Счётчики трафика и время последнего рукопожатия WireGuard (из UAPI get=1).</summary>
public sealed record VpnTraffic(long RxBytes = 0, long TxBytes = 0, long? HandshakeSecAgo = null);
