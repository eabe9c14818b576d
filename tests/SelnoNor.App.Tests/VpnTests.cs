using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Vpn;

namespace SelnoNor.App.Tests;

public sealed class VpnTests
{
    private static readonly WgClientConfigDto Config = new()
    {
        ServerId = "de-1", ClientIp = "10.8.0.2/32", Dns = ["1.1.1.1"], Mtu = 1420,
        ServerPublicKey = Convert.ToBase64String(new byte[32]), ServerEndpoint = "203.0.113.5", EndpointPort = 51820, Keepalive = 25,
    };

    private static readonly string PrivateKey = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray());

    private sealed class TestEngine : IWireGuardEngine
    {
        public long? Handshake { get; set; }
        public bool Alive { get; set; } = true;
        public Exception? ConnectError { get; init; }
        public int Disconnects { get; private set; }
        private long _rx;
        public VpnConnectionState State => VpnConnectionState.Disconnected;

        public Task ConnectAsync(WireGuardTunnelSpec spec, CancellationToken ct) =>
            ConnectError is null ? Task.CompletedTask : Task.FromException(ConnectError);
        public Task DisconnectAsync(CancellationToken ct) { Disconnects++; return Task.CompletedTask; }
        public Task<VpnTraffic> GetStatisticsAsync(CancellationToken ct) => Task.FromResult(new VpnTraffic(_rx += 100, 10, Handshake));
        public Task<bool> IsAliveAsync(CancellationToken ct) => Task.FromResult(Alive);
    }

    [Fact]
    public async Task ControllerConnectsPollsTrafficAndFailsWhenTheEngineDies()
    {
        var engine = new TestEngine { Handshake = 3 };
        using var controller = new VpnController(engine);

        await controller.ConnectAsync(Config, PrivateKey, "pub", []);
        Assert.Equal(VpnConnectionState.Connected, controller.State);
        await WaitUntilAsync(() => controller.Traffic.RxBytes > 100);

        engine.Alive = false;
        await WaitUntilAsync(() => controller.State == VpnConnectionState.Error);
        Assert.Equal(1, engine.Disconnects);
    }

    [Fact]
    public async Task ControllerWithoutHandshakeDisconnectsTheEngine()
    {
        var engine = new TestEngine();
        using var controller = new VpnController(engine);

        var ex = await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(Config, PrivateKey, "pub", []));
        Assert.Contains("рукопожатие", ex.Message);
        Assert.Equal(VpnConnectionState.Error, controller.State);
        Assert.Equal(1, engine.Disconnects);
    }

    [Fact]
    public async Task ControllerReportsAnEngineCancellationAsTimeout()
    {
        using var controller = new VpnController(new TestEngine { ConnectError = new OperationCanceledException() });

        var ex = await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(Config, PrivateKey, "pub", []));
        Assert.Equal("Подключение прервано по таймауту.", ex.Message);
    }

    [Fact]
    public async Task UapiSetRequestCarriesPeerButNotInterfaceAddressing()
    {
        await using var server = UapiServer("uapi-test");
        var serving = ServeAsync(server, "errno=0\n\n");

        using var client = new WgUapiClient("uapi-test");
        var reply = await client.SetAsync(WgConfigWriter.Build(Config, PrivateKey, "pub"));
        var request = await serving;

        Assert.Equal("errno=0\n\n", reply);
        Assert.StartsWith("set=1\n", request);
        Assert.Contains("private_key=" + string.Concat(Enumerable.Repeat("01", 32)) + "\n", request);
        Assert.Contains("public_key=" + new string('0', 64) + "\n", request);
        Assert.Contains("endpoint=203.0.113.5:51820\n", request);
        Assert.Contains("persistent_keepalive_interval=25\n", request);
        Assert.Contains("allowed_ip=0.0.0.0/0\n", request);
        Assert.DoesNotContain("10.8.0.2", request);
        Assert.DoesNotContain("1.1.1.1", request);
        Assert.DoesNotContain("1420", request);
    }

    [Fact]
    public async Task EngineWithoutWireGuardGoFailsAndReadsUapiCounters()
    {
        var reports = new List<ClientErrorReportRequest>();
        var engine = new WindowsWireGuardEngine { ErrorReported = reports.Add };
        using var controller = new VpnController(engine);

        var ex = await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(Config, PrivateKey, "pub", []));
        Assert.Contains("wireguard-go.exe", ex.Message);
        Assert.Equal(VpnConnectionState.Error, engine.State);
        Assert.Contains("wireguard-go", Assert.Single(reports).Context);

        // The engine reads the UAPI of the interface it was asked for.
        var handshake = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;
        await using (var server = UapiServer("selnonor"))
        {
            var serving = ServeAsync(server, "public_key=aa\nrx_bytes=100\ntx_bytes=7\nlast_handshake_time_sec=0\n" +
                $"public_key=bb\nrx_bytes=20\ntx_bytes=3\nlast_handshake_time_sec={handshake}\nerrno=0\n\n");
            var traffic = await engine.GetStatisticsAsync();
            Assert.Equal("get=1\n\n", await serving);
            Assert.Equal((120L, 10L), (traffic.RxBytes, traffic.TxBytes));
            Assert.InRange(traffic.HandshakeSecAgo!.Value, 5, 7);
        }
        await using (var server = UapiServer("selnonor"))
        {
            var serving = ServeAsync(server, "public_key=aa\nrx_bytes=0\ntx_bytes=92\nlast_handshake_time_sec=0\nerrno=0\n\n");
            Assert.Null((await engine.GetStatisticsAsync()).HandshakeSecAgo);
            await serving;
        }
    }

    [Fact]
    public async Task KeysComeFromWgAndMatch()
    {
        var keys = await WireGuardKeys.GenerateAsync();

        Assert.Equal(32, Convert.FromBase64String(keys.PrivateKey).Length);
        Assert.Equal(32, Convert.FromBase64String(keys.PublicKey).Length);
        Assert.NotEqual(keys.PrivateKey, keys.PublicKey);
        var pubkey = Process.Start(new ProcessStartInfo("wg", "pubkey") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        await pubkey.StandardInput.WriteAsync(keys.PrivateKey);
        pubkey.StandardInput.Close();
        Assert.Equal(keys.PublicKey, (await pubkey.StandardOutput.ReadToEndAsync()).Trim());
    }

    private static NamedPipeServerStream UapiServer(string interfaceName) =>
        new(@"ProtectedPrefix\Administrators\WireGuard\" + interfaceName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>Answers one UAPI request (read up to its blank line) and returns it.</summary>
    private static async Task<string> ServeAsync(NamedPipeServerStream server, string reply)
    {
        await server.WaitForConnectionAsync();
        var request = new StringBuilder();
        var buffer = new byte[4096];
        while (!request.ToString().EndsWith("\n\n"))
            request.Append(Encoding.UTF8.GetString(buffer, 0, await server.ReadAsync(buffer)));
        await server.WriteAsync(Encoding.UTF8.GetBytes(reply));
        await server.FlushAsync();
        return request.ToString();
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
