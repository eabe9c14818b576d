namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// Полная спецификация туннеля: готовый WG-конфиг для движка, список приложений для split-tunnel
/// и пара ключей устройства. ConfigText собирается <see cref="WgConfigWriter"/>.
/// </summary>
public sealed record WireGuardTunnelSpec(
    string InterfaceName,
    string ConfigText,
    string PrivateKey,
    string PublicKey,
    IReadOnlyList<string> ExcludedPackages);
