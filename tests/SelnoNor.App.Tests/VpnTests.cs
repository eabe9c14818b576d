/*
 * Unit tests of `VpnController` driven by an in-memory engine whose liveness, connect error and
 * query error are switched per test and whose disconnects are counted. The tests cover connecting,
 * background traffic polling, failure on a dead or silent engine, the handshake check, and timeout
 * mapping. A final test checks generated keys against the `wg pubkey` tool. The shared config and
 * private key are also used by the helper tests.
 */
using System.Diagnostics;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Vpn;

namespace SelnoNor.App.Tests;

public sealed class VpnTests
{
    internal static readonly WgClientConfigDto Config = new()
    {
        ServerId = "de-1", ClientIp = "10.8.0.2/32", Dns = ["1.1.1.1"], Mtu = 1420,
        ServerPublicKey = Convert.ToBase64String(new byte[32]), ServerEndpoint = "203.0.113.5", EndpointPort = 51820, Keepalive = 25,
    };

    /// <summary>
    /// 32 bytes of value 1, so their hex form in UAPI is "01" repeated 32 times.
    /// </summary>
    internal static readonly string PrivateKey = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray());

    private sealed class TestEngine : IWireGuardEngine
    {
        public long? Handshake { get; set; }
        public bool Alive { get; set; } = true;
        public Exception? ConnectError { get; init; }
        /// <summary>What the statistics query throws, as from an engine that stopped answering.</summary>
        public Exception? QueryError { get; set; }
        public int Disconnects { get; private set; }
        private long _rx;
        public VpnConnectionState State { get; private set; }

        public Task ConnectAsync(WireGuardTunnelSpec spec, CancellationToken ct)
        {
            if (ConnectError is not null) return Task.FromException(ConnectError);
            State = VpnConnectionState.Connected;
            return Task.CompletedTask;
        }
        public Task DisconnectAsync(CancellationToken ct) { Disconnects++; State = VpnConnectionState.Disconnected; return Task.CompletedTask; }
        /// <summary>
        /// Each successful query adds 100 to rx (100, 200, …), so `RxBytes` above 100 proves at
        /// least two polls ran.
        /// </summary>
        public Task<VpnTraffic> GetStatisticsAsync(CancellationToken ct) =>
            QueryError is null ? Task.FromResult(new VpnTraffic(_rx += 100, 10, Handshake)) : Task.FromException<VpnTraffic>(QueryError);
        public Task<bool> IsAliveAsync(CancellationToken ct) => Task.FromResult(Alive);
    }

    [Fact]
    public async Task ControllerConnectsPollsTrafficAndFailsWhenTheEngineDies()
    {
        // A non-null handshake lets connect pass the handshake check, which the next test fails on
        // purpose by leaving it null.
        var engine = new TestEngine { Handshake = 3 };
        using var controller = new VpnController(engine);

        await controller.ConnectAsync(Config, PrivateKey, "pub", []);
        Assert.Equal(VpnConnectionState.Connected, controller.State);
        await WaitUntilAsync(() => controller.Traffic.RxBytes > 100);

        engine.Alive = false;
        // With the engine reported dead, the controller moves to Error and disconnects once.
        await WaitUntilAsync(() => controller.State == VpnConnectionState.Error);
        Assert.Equal(1, engine.Disconnects);

        // An engine that stops answering while connected is stopped and reported as failed too.
        engine.Alive = true;
        // Reconnecting from Error is allowed, and the disconnect count continues from 1.
        await controller.ConnectAsync(Config, PrivateKey, "pub", []);
        engine.QueryError = new VpnEngineUnavailable("нет ответа");
        await WaitUntilAsync(() => controller.State == VpnConnectionState.Error);
        Assert.Equal(2, engine.Disconnects);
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

        // Quitting from Error still reaches the engine.
        await controller.TeardownAsync();
        Assert.Equal(2, engine.Disconnects);

        // A tunnel whose handshake query fails is not left up.
        engine.QueryError = new VpnEngineUnavailable("нет ответа");
        // The handshake query throws, so connect fails and disconnects again, bringing the count
        // to 3.
        await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(Config, PrivateKey, "pub", []));
        Assert.Equal(3, engine.Disconnects);
    }

    [Fact]
    public async Task ControllerReportsAnEngineCancellationAsTimeout()
    {
        using var controller = new VpnController(new TestEngine { ConnectError = new OperationCanceledException() });

        var ex = await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(Config, PrivateKey, "pub", []));
        // An engine's `OperationCanceledException` surfaces as a `VpnException` with this fixed
        // message, not as a cancellation.
        Assert.Equal("Подключение прервано по таймауту.", ex.Message);
    }

    [Fact]
    public async Task KeysComeFromWgAndMatch()
    {
        // This test needs `wg` on the PATH both for generation and for the check below.
        var keys = await WireGuardKeys.GenerateAsync();

        Assert.Equal(32, Convert.FromBase64String(keys.PrivateKey).Length);
        Assert.Equal(32, Convert.FromBase64String(keys.PublicKey).Length);
        Assert.NotEqual(keys.PrivateKey, keys.PublicKey);
        var pubkey = Process.Start(new ProcessStartInfo("wg", "pubkey") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        await pubkey.StandardInput.WriteAsync(keys.PrivateKey);
        // Closing stdin gives `wg` the end of input it needs before it prints the public key.
        pubkey.StandardInput.Close();
        Assert.Equal(keys.PublicKey, (await pubkey.StandardOutput.ReadToEndAsync()).Trim());
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds, leaving room for the controller's
        // background polling.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
