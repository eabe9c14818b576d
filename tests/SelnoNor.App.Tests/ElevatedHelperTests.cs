using System.Diagnostics;
using System.Reflection;
using SelnoNor.App.Core.Native;

namespace SelnoNor.App.Tests;

public sealed class ElevatedHelperTests
{
    [Fact]
    public async Task RunnerExecutesStartsAndKillsThroughTheHelper()
    {
        // UAC's runas cannot start the helper here: the test starts it as ElevatedRunner would and
        // marks the runner started.
        using var helper = Process.Start(Path.Combine(AppContext.BaseDirectory, "SelnoNorElevated"),
            $"serve {Environment.ProcessId}");
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var runner = new ElevatedRunner();
        typeof(ElevatedRunner).GetField("_started", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(runner, true);
        Process? sleeper = null;
        try
        {
            var (code, stdout, stderr) = await runner.ExecAsync("/bin/sh", "-c \"read line; echo got $line; echo oops >&2; exit 3\"", "hello world\n");
            Assert.Equal((3, "got hello world\n", "oops\n"), (code, stdout, stderr));

            var log = Path.Combine(dir, "wg.log");
            var pid = await runner.StartProcessAsync("/bin/sh", "-c \"echo started in $(pwd)\"", dir, log);
            Assert.True(pid > 0);
            await WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("started in " + dir));

            // An image name that only this test uses.
            var image = Path.Combine(dir, "selnokilltest");
            File.Copy("/bin/sleep", image);
            File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            sleeper = Process.Start(image, "60");
            await runner.KillByNameAsync("selnokilltest.exe");
            Assert.True(sleeper.WaitForExit(5000));
        }
        finally
        {
            if (sleeper is { HasExited: false }) sleeper.Kill();
            helper?.Kill();
            Directory.Delete(dir, true);
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
