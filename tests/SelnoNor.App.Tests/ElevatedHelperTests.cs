/*
 * Integration tests that start the real elevated helper binary in `serve` mode with this process's
 * id, one helper per test. Each test then points `ElevatedRunner` at it by setting the runner's
 * private `_started` flag. Through the helper, the tests exercise command execution, detached
 * starts with a log file, kill by image name, UAPI set and probe, split tunnelling, and the
 * engine's statistics read. UAPI requests land on a local named pipe served by `ServeAsync`, which
 * returns the raw request text so tests can assert exactly what the helper forwarded.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using SelnoNor.App.Core.Native;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Vpn;

namespace SelnoNor.App.Tests;

public sealed class ElevatedHelperTests : IDisposable
{
    // UAC's runas cannot start the helper here: each test starts it as ElevatedRunner would and
    // marks its runners started.
    private readonly Process _helper = Process.Start(Path.Combine(AppContext.BaseDirectory, "SelnoNorElevated"),
        $"serve {Environment.ProcessId}");

    /// <summary>Waits for the exit, so the next test's requests cannot reach this helper.</summary>
    public void Dispose()
    {
        // xUnit creates a new class instance per test, so each test's helper is killed here before
        // the next one starts.
        _helper.Kill();
        _helper.WaitForExit();
    }

    [Fact]
    public async Task RunnerExecutesStartsAndKillsThroughTheHelper()
    {
        // The temporary directory serves as the working directory, the log location and the home
        // of the copied image; the finally block deletes it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Marking the runner started makes it skip launching a helper of its own and talk to the
        // one started by the field above.
        using var runner = Started(new ElevatedRunner());
        Process? sleeper = null;
        try
        {
            // The shell reads one stdin line, writes to both streams and exits with 3, proving
            // that input, stdout, stderr and the exit code each travel separately.
            var (code, stdout, stderr) = await runner.ExecAsync("/bin/sh", "-c \"read line; echo got $line; echo oops >&2; exit 3\"", "hello world\n");
            Assert.Equal((3, "got hello world\n", "oops\n"), (code, stdout, stderr));

            // The program exits without reading its input, so the helper fails after the start.
            (code, stdout, stderr) = await runner.ExecAsync("/bin/true", "", new string('x', 1 << 20));
            // 1 << 20 is 1,048,576 characters of input; the result is -1 with empty stdout and an
            // error text on stderr.
            Assert.Equal((-1, ""), (code, stdout));
            Assert.NotEmpty(stderr);

            var log = Path.Combine(dir, "wg.log");
            // Echoing `$(pwd)` into the log proves that the working directory was applied, and the
            // returned pid must be positive.
            var pid = await runner.StartProcessAsync("/bin/sh", "-c \"echo started in $(pwd)\"", dir, log);
            Assert.True(pid > 0);
            // The process runs detached, so its log appears only later and is polled for.
            await WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("started in " + dir));

            // An image name that only this test uses.
            var image = Path.Combine(dir, "selnokilltest");
            // A copy of sleep under a unique name keeps the kill by name from reaching any other
            // process.
            File.Copy("/bin/sleep", image);
            File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            sleeper = Process.Start(image, "60");
            // The test expects a name with `.exe` to match the Linux image, whose name has no
            // suffix.
            await runner.KillByNameAsync("selnokilltest.exe");
            Assert.True(sleeper.WaitForExit(5000));

            // Back-to-back requests, as the engine's polling sends them, are all served.
            for (var i = 0; i < 300; i++) await runner.KillByNameAsync("selnokilltest.exe");
        }
        finally
        {
            // The kill is needed only when an assertion failed before the helper's kill took
            // effect.
            if (sleeper is { HasExited: false }) sleeper.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task RunnerCarriesUapiAndSplitTunnelRequestsToTheHelper()
    {
        using var runner = Started(new ElevatedRunner());

        await using (var server = UapiServer("uapi-test"))
        {
            // Serving starts before the request so the pipe is already listening; the task yields
            // the request text.
            var serving = ServeAsync(server, "errno=0\n\n");
            var reply = await runner.UapiSetAsync("uapi-test", WgConfigWriter.Build(VpnTests.Config, VpnTests.PrivateKey, "pub"));
            var request = await serving;

            Assert.Equal("errno=0\n\n", reply);
            Assert.StartsWith("set=1\n", request);
            // The config carries keys as base64, but UAPI carries them as hex: 32 bytes of 1
            // become "01" repeated 32 times, and the 32 zero bytes of the server key become 64
            // zeros.
            Assert.Contains("private_key=" + string.Concat(Enumerable.Repeat("01", 32)) + "\n", request);
            Assert.Contains("public_key=" + new string('0', 64) + "\n", request);
            Assert.Contains("endpoint=203.0.113.5:51820\n", request);
            Assert.Contains("persistent_keepalive_interval=25\n", request);
            Assert.Contains("allowed_ip=0.0.0.0/0\n", request);
            // Client address, DNS and MTU are not UAPI settings and must not appear in the
            // request.
            Assert.DoesNotContain("10.8.0.2", request);
            Assert.DoesNotContain("1.1.1.1", request);
            Assert.DoesNotContain("1420", request);
        }
        await using (UapiServer("uapi-test"))
            Assert.True(await runner.UapiCanConnectAsync("uapi-test"));
        Assert.False(await runner.UapiCanConnectAsync("uapi-test", 200));
        // A missing interface runs into the round trip's deadline, which is the engine's error, not a cancellation.
        await Assert.ThrowsAsync<VpnEngineUnavailable>(() => new WgUapiClient("uapi-test").GetAsync(timeout: TimeSpan.FromMilliseconds(200)));

        // Only .exe paths reach WFP, which Linux does not have.
        await runner.SetSplitTunnelAsync(["/usr/bin/env"]);
        var ex = await Assert.ThrowsAsync<VpnEngineUnavailable>(() => runner.SetSplitTunnelAsync([@"C:\Games\game.exe"]));
        Assert.Contains("fwpmu", ex.Message);
    }

    [Fact]
    public async Task EngineWithoutWireGuardGoFailsAndReadsUapiCountersThroughTheHelper()
    {
        var reports = new List<ClientErrorReportRequest>();
        var engine = new WindowsWireGuardEngine { ErrorReported = reports.Add };
        // The engine builds its own private runner, so reflection fetches it and marks it started
        // to reach this test's helper.
        Started((ElevatedRunner)typeof(WindowsWireGuardEngine).GetField("_runner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!);
        using var controller = new VpnController(engine);

        // Without wireguard-go.exe, the connect fails, the state becomes Error and exactly one
        // error report is raised.
        var ex = await Assert.ThrowsAsync<VpnException>(() => controller.ConnectAsync(VpnTests.Config, VpnTests.PrivateKey, "pub", []));
        Assert.Contains("wireguard-go.exe", ex.Message);
        Assert.Equal(VpnConnectionState.Error, engine.State);
        Assert.Contains("wireguard-go", Assert.Single(reports).Context);

        // The engine reads the UAPI of the interface it was asked for.
        var handshake = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5;
        await using (var server = UapiServer("selnonor"))
        {
            // Two peers: rx is 100 + 20 = 120 and tx is 7 + 3 = 10, and only the nonzero handshake
            // time counts.
            var serving = ServeAsync(server, "public_key=aa\nrx_bytes=100\ntx_bytes=7\nlast_handshake_time_sec=0\n" +
                $"public_key=bb\nrx_bytes=20\ntx_bytes=3\nlast_handshake_time_sec={handshake}\nerrno=0\n\n");
            var traffic = await engine.GetStatisticsAsync();
            // The engine's statistics query is the bare `get=1` line followed by a blank line.
            Assert.Equal("get=1\n\n", await serving);
            Assert.Equal((120L, 10L), (traffic.RxBytes, traffic.TxBytes));
            // The handshake was set 5 seconds back, and the range allows up to 2 more seconds to
            // elapse.
            Assert.InRange(traffic.HandshakeSecAgo!.Value, 5, 7);
        }
        await using (var server = UapiServer("selnonor"))
        {
            var serving = ServeAsync(server, "public_key=aa\nrx_bytes=0\ntx_bytes=92\nlast_handshake_time_sec=0\nerrno=0\n\n");
            // When every peer reports a handshake time of 0, the age is null.
            Assert.Null((await engine.GetStatisticsAsync()).HandshakeSecAgo);
            // Awaiting `serving` ensures the server finished its exchange before the pipe is
            // disposed.
            await serving;
        }
    }

    private static ElevatedRunner Started(ElevatedRunner runner)
    {
        typeof(ElevatedRunner).GetField("_started", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(runner, true);
        return runner;
    }

    /// <summary>wireguard-go's UAPI pipe; .NET makes it a socket on Linux.</summary>
    private static NamedPipeServerStream UapiServer(string interfaceName) =>
        new(@"ProtectedPrefix\Administrators\WireGuard\" + interfaceName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>Answers one UAPI request (read up to its blank line) and returns it.</summary>
    private static async Task<string> ServeAsync(NamedPipeServerStream server, string reply)
    {
        await server.WaitForConnectionAsync();
        var request = new StringBuilder();
        var buffer = new byte[4096];
        // Reads arrive in chunks, so the request is gathered until it ends with the blank line.
        while (!request.ToString().EndsWith("\n\n"))
            request.Append(Encoding.UTF8.GetString(buffer, 0, await server.ReadAsync(buffer)));
        await server.WriteAsync(Encoding.UTF8.GetBytes(reply));
        await server.FlushAsync();
        return request.ToString();
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 50 times at 100 ms, about 5 seconds, then asserts once more so a timeout
        // fails the test.
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
