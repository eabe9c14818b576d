/*
 * Joins the server API, local settings and the ping probe behind one object. Groups and peer
 * connect or disconnect go to ApiService, the selected server id is kept in SettingsStore, and
 * pings are written back onto the server objects the caller already holds.
 */
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Probe;
using SelnoNor.App.Core.Storage;

namespace SelnoNor.App.Data;

/// <summary>Серверы: список по странам, пинг, выбранный сервер, подключение пира.</summary>
public sealed class ServersRepository
{
    private readonly ApiService _api;
    private readonly SettingsStore _settings;
    private readonly ProbeClient _probe;

    public ServersRepository(ApiService api, SettingsStore settings, ProbeClient probe)
    {
        _api = api;
        _settings = settings;
        _probe = probe;
    }

    public Task<List<ServerGroupDto>> GroupsAsync() => _api.ServerGroupsAsync();

    /// <summary>Measures the server's ping through its probe port and keeps it in PingMs.</summary>
    public async Task<long?> PingAsync(VpnServerDto server)
        => server.PingMs = await _probe.MeasurePingAsync(server.Ipv4, server.ProbePort);

    public Task<string?> SelectedServerIdAsync() => _settings.SelectedServerIdAsync();

    public Task SetSelectedServerAsync(string? serverId) => _settings.SetSelectedServerAsync(serverId);

    /// <summary>
    /// Registers the client's public key as a peer on the server. The reply is the tunnel
    /// configuration, including the server's key, endpoint, DNS and MTU.
    /// </summary>
    public Task<WgClientConfigDto> ConnectAsync(VpnServerDto server, string publicKey)
        => _api.ConnectPeerAsync(server.Id, new ConnectPeerRequest { PublicKey = publicKey });

    /// <summary>
    /// Takes only an id, so a peer can be removed without the full server object.
    /// </summary>
    public Task<OkResponse> DisconnectAsync(string serverId) => _api.DisconnectPeerAsync(serverId);
}
