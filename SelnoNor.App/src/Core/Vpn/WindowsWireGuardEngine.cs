/*
 * Runs a WireGuard tunnel on Windows. ConnectAsync goes through a fixed order of stages: find
 * wireguard-go and wintun.dll, restart the process, wait for its UAPI pipe, push the config, set
 * address, DNS, MTU and routes with netsh, then apply the split-tunnel exclusions. If any stage
 * fails, the connection is torn down, State becomes Error, a report naming the stage goes to
 * ErrorReported, and the exception is rethrown. _interfaceName and _endpointRoute carry what a
 * connection set up over to later statistics, liveness checks and teardown.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SelnoNor.App.Core.Native;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Update;

namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// VPN-движок Windows: всё, что требует прав администратора, выполняет <see cref="ElevatedRunner"/>:
/// запуск wireguard-go (с wintun.dll), конфигурацию по UAPI (<see cref="WgUapiClient"/>), адрес, DNS,
/// MTU и маршруты через netsh и блокировку исключённых приложений (<see cref="WfpSplitTunnel"/>).
/// </summary>
public sealed class WindowsWireGuardEngine : IWireGuardEngine, IDisposable
{
    /// <summary>
    /// Passed to KillByNameAsync before each start and again in TearDownAsync.
    /// </summary>
    private const string WireGuardGoImage = "wireguard-go.exe";

    /// <summary>
    /// Not readonly because ConnectAsync replaces it after a failed connection.
    /// </summary>
    private ElevatedRunner _runner = new();
    /// <summary>
    /// Set at the start of every ConnectAsync and never cleared here, so statistics and liveness
    /// checks keep using the last interface name after a disconnect.
    /// </summary>
    private string? _interfaceName;
    /// <summary>netsh arguments of the host route to the server endpoint, while it is in place.</summary>
    private string? _endpointRoute;

    /// <summary>
    /// Invoked only from ConnectAsync's failure path.
    /// </summary>
    public Action<ClientErrorReportRequest>? ErrorReported { get; init; }

    public VpnConnectionState State { get; private set; } = VpnConnectionState.Disconnected;

    public async Task ConnectAsync(WireGuardTunnelSpec spec, CancellationToken ct = default)
    {
        // A declined UAC prompt fails the runner for good; the next connection asks again.
        if (State == VpnConnectionState.Error)
        {
            _runner.Dispose();
            _runner = new ElevatedRunner();
        }
        State = VpnConnectionState.Connecting;
        _interfaceName = spec.InterfaceName;
        // Updated before each stage so the error report names the stage that threw.
        var step = "поиск wireguard-go";
        try
        {
            var wireGuardGo = WgToolLocator.FindWireGuardGo()
                ?? throw new VpnEngineUnavailable("Не найден wireguard-go.exe. Переустановите приложение.");
            if (!WgToolLocator.HasWintunNextTo(wireGuardGo))
                throw new VpnEngineUnavailable("Не найден драйвер wintun.dll рядом с wireguard-go.exe. Переустановите приложение.");

            step = "запуск wireguard-go";
            // Any running wireguard-go is stopped first, so the process started next is the only
            // instance.
            await _runner.KillByNameAsync(WireGuardGoImage, ct);
            await _runner.StartProcessAsync(wireGuardGo, spec.InterfaceName, Path.GetDirectoryName(wireGuardGo), LogPath(), ct);

            step = "настройка UAPI";
            // The UAPI set below needs the pipe, so it has to wait until the interface answers.
            await WaitForInterfaceAsync(spec.InterfaceName, ct);
            var reply = await _runner.UapiSetAsync(spec.InterfaceName, spec.ConfigText, ct);
            // Any reply without "errno=0" counts as rejection, and the trimmed reply goes into the
            // message.
            if (!reply.Contains("errno=0"))
                throw new VpnEngineUnavailable("wireguard-go отклонил конфигурацию: " + reply.Trim());

            step = "настройка интерфейса (netsh)";
            await ConfigureInterfaceAsync(spec, ct);

            step = "split-tunnel";
            await _runner.SetSplitTunnelAsync(spec.ExcludedPackages, ct);

            State = VpnConnectionState.Connected;
        }
        catch (Exception ex)
        {
            // Uses CancellationToken.None so that a cancelled ct does not stop the cleanup.
            // Failures here are swallowed so that the original exception is the one rethrown.
            try { await TearDownAsync(CancellationToken.None); } catch { /* помощник мог быть недоступен */ }
            State = VpnConnectionState.Error;
            // Only collects context for the report; the result does not change how the connection
            // behaves.
            var wg = WgToolLocator.FindWg();
            ErrorReported?.Invoke(new ClientErrorReportRequest
            {
                Message = ex.Message,
                Context = $"WindowsWireGuardEngine.ConnectAsync: {step}; admin={Elevation.IsAdministrator()}; " +
                          $"officialWg={wg is not null && OperatingSystem.IsWindows() && WgToolLocator.IsOfficialInstall(wg)}",
                AppVersion = UpdateChecker.CurrentVersion,
                Os = RuntimeInformation.OSDescription,
            });
            // A bare throw keeps the original exception and its stack.
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Teardown runs in try/finally, so State ends as Disconnected even when teardown throws.
        State = VpnConnectionState.Disconnecting;
        try
        {
            await TearDownAsync(ct);
        }
        finally
        {
            State = VpnConnectionState.Disconnected;
        }
    }

    public async Task<VpnTraffic> GetStatisticsAsync(CancellationToken ct = default)
    {
        if (_interfaceName is null) return new VpnTraffic();
        var reply = await _runner.UapiGetAsync(_interfaceName, ct);

        // rx and tx are summed over every matching line, which covers all peers, while the
        // handshake keeps the most recent time.
        long rx = 0, tx = 0, handshake = 0;
        foreach (var line in reply.Split('\n'))
        {
            var eq = line.IndexOf('=');
            // Lines without "=" or with a value that is not a number are skipped. For example,
            // "rx_bytes=1500" gives eq 8, key "rx_bytes" and value 1500.
            if (eq < 0 || !long.TryParse(line[(eq + 1)..], out var value)) continue;
            switch (line[..eq])
            {
                case "rx_bytes": rx += value; break;
                case "tx_bytes": tx += value; break;
                case "last_handshake_time_sec": handshake = Math.Max(handshake, value); break;
            }
        }
        // 0 means no handshake yet.
        long? secAgo = handshake == 0 ? null : Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - handshake);
        // With a last handshake at 1000 and now at 1030, secAgo is 30; a handshake time ahead of
        // the local clock is clamped to 0.
        return new VpnTraffic(rx, tx, secAgo);
    }

    public Task<bool> IsAliveAsync(CancellationToken ct = default)
    {
        // Before the first connect there is no interface, so the tunnel is reported as not alive
        // without asking the runner.
        if (_interfaceName is null) return Task.FromResult(false);
        return _runner.UapiCanConnectAsync(_interfaceName, ct: ct);
    }

    public void Dispose()
    {
        _runner.Dispose();
    }

    /// <summary>wireguard-go creates its UAPI pipe once the interface is up; waits up to about 10 s.</summary>
    private async Task WaitForInterfaceAsync(string interfaceName, CancellationToken ct)
    {
        // In each of the 50 rounds the connect attempt may take up to 200 ms and is then followed
        // by a 200 ms delay; cancellation is checked before each round.
        for (var i = 0; i < 50; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (await _runner.UapiCanConnectAsync(interfaceName, 200, ct)) return;
            await Task.Delay(200, ct);
        }
        throw new VpnEngineUnavailable("Интерфейс WireGuard не появился. Проверьте права администратора и попробуйте снова.");
    }

    /// <summary>
    /// What UAPI does not carry: address, DNS, MTU, and the routes that send all IPv4 into the
    /// tunnel except the tunnel's own packets to the server.
    /// </summary>
    private async Task ConfigureInterfaceAsync(WireGuardTunnelSpec spec, CancellationToken ct)
    {
        // The name is quoted so that netsh accepts a name containing spaces.
        var name = $"\"{spec.InterfaceName}\"";
        var address = ConfigValue(spec.ConfigText, "Address") ?? "";
        if (!address.Contains('/')) address += "/32";
        await NetshAsync($"interface ipv4 set address name={name} source=static address={address}", ct);

        var dns = (ConfigValue(spec.ConfigText, "DNS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < dns.Length; i++)
        {
            await NetshAsync(i == 0
                ? $"interface ipv4 set dnsservers name={name} source=static address={dns[i]} register=none validate=no"
                : $"interface ipv4 add dnsservers name={name} address={dns[i]} index={i + 1} validate=no", ct);
        }

        // store=active applies the MTU only until the interface goes away; it is not saved.
        await NetshAsync($"interface ipv4 set subinterface {name} mtu={ConfigValue(spec.ConfigText, "MTU")} store=active", ct);

        var endpoint = ConfigValue(spec.ConfigText, "Endpoint") ?? "";
        var endpointIp = endpoint[..Math.Max(0, endpoint.LastIndexOf(':'))];
        // The host route to the endpoint goes through the physical gateway, so the tunnel's own
        // packets to the server are not sent back into the tunnel by the /1 routes. It is added
        // only when a gateway is found.
        var gateway = DefaultGateway();
        if (gateway is not null)
        {
            var route = $"prefix={endpointIp}/32 interface={gateway.Value.InterfaceIndex} nexthop={gateway.Value.Address}";
            await NetshAsync($"interface ipv4 add route {route} store=active", ct);
            // Stored so that TearDownAsync can delete the same route with the same arguments.
            _endpointRoute = route;
        }

        await NetshAsync($"interface ipv4 add route prefix=0.0.0.0/1 interface={name} store=active", ct);
        await NetshAsync($"interface ipv4 add route prefix=128.0.0.0/1 interface={name} store=active", ct);
    }

    /// <summary>Undoes a connection: split tunnel, endpoint route, wireguard-go (its interface goes with it).</summary>
    private async Task TearDownAsync(CancellationToken ct)
    {
        // An empty list removes all exclusions that the last connection set.
        await _runner.SetSplitTunnelAsync([], ct);
        if (_endpointRoute is not null)
        {
            await _runner.ExecAsync("netsh", $"interface ipv4 delete route {_endpointRoute} store=active", ct: ct);
            _endpointRoute = null;
        }
        // Stopping the process also takes down its interface and the routes bound to it.
        await _runner.KillByNameAsync(WireGuardGoImage, ct);
    }

    private async Task NetshAsync(string args, CancellationToken ct)
    {
        var (code, stdout, stderr) = await _runner.ExecAsync("netsh", args, ct: ct);
        // On a non-zero exit code the message carries stderr, or stdout when stderr is blank.
        if (code != 0)
            throw new VpnEngineUnavailable($"netsh {args}: {(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim()}");
    }

    /// <summary>The value of the first `Key = value` line of the config, as WgConfigWriter writes it.</summary>
    private static string? ConfigValue(string configText, string key) =>
        configText.Split('\n')
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2 && p[0].Trim() == key)
            .Select(p => p[1].Trim())
            .FirstOrDefault();

    /// <summary>
    /// Returns the first interface in enumeration order that is up and has an IPv4 gateway other
    /// than 0.0.0.0. Returns null when there is none, and then no endpoint route is added.
    /// </summary>
    private static (int InterfaceIndex, string Address)? DefaultGateway()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            var props = nic.GetIPProperties();
            var gateway = props.GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any));
            if (gateway is not null) return (props.GetIPv4Properties().Index, gateway.Address.ToString());
        }
        return null;
    }

    /// <summary>wireguard-go's log, beside App's trace.log.</summary>
    private static string LogPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoNor");
        // Creates the folder if it is missing, so wireguard-go can open its log there.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "wireguard-go.log");
    }
}
