using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SelnoNor.App.Core.Native;

/// <summary>
/// Точечное повышение привилегий. Вместо перезапуска всего приложения от администратора
/// запускается маленький вспомогательный процесс SelnoNorElevated.exe (один запрос UAC),
/// который последовательно выполняет запросы по именованному каналу.
/// </summary>
public sealed class ElevatedRunner : IDisposable
{
    /// <summary>
    /// The pipe name is built from the parent PID, so each running client talks only to the helper
    /// it started itself.
    /// </summary>
    private readonly int _parentPid = Environment.ProcessId;
    private readonly SemaphoreSlim _pipeLock = new(1, 1);
    private bool _started;
    private bool _failed;

    /// <summary>Путь к вспомогательному процессу рядом с exe.</summary>
    public static string HelperPath => Path.Combine(AppContext.BaseDirectory, "SelnoNorElevated.exe");

    public static bool HelperExists => File.Exists(HelperPath);

    private string PipeName => "SelnoNorElevated." + _parentPid;

    /// <summary>Запустить вспомогательный процесс (запрос UAC) и дождаться готовности канала.</summary>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        // Fast path without the lock; the flag is checked again inside the lock.
        if (_started) return;
        // The lock is taken on the semaphore object as a monitor, which is separate from its
        // WaitAsync counting, so this does not block pipe requests.
        lock (_pipeLock)
        {
            if (_failed) throw new Vpn.VpnEngineUnavailable("Для работы VPN требуются права администратора. При следующем подключении разрешите доступ (UAC).");
            if (_started) return;
            if (!HelperExists)
            {
                // Once _failed is set it is never cleared, so every later call fails at once and
                // no second UAC prompt is shown for this runner.
                _failed = true;
                throw new Vpn.VpnEngineUnavailable("Отсутствует SelnoNorElevated.exe. Переустановите приложение.");
            }
            try
            {
                // The helper receives the parent PID, which keeps its pipe name the same as
                // PipeName.
                Process.Start(new ProcessStartInfo(HelperPath, $"serve {_parentPid}")
                {
                    Verb = "runas",          // UAC
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                _failed = true;
                throw new Vpn.VpnEngineUnavailable("Для установки драйвера WireGuard требуются права администратора. Разрешите доступ в окне UAC, чтобы продолжить.");
            }
            _started = true;
        }
        // Polls for up to about 20 s (100 tries, each ping waiting up to 100 ms, 100 ms apart) until
        // the helper answers the ping.
        for (var i = 0; i < 100; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (await PingAsync(ct)) return;
            await Task.Delay(100, ct);
        }
        _failed = true;
        throw new Vpn.VpnEngineUnavailable("Не удалось запустить вспомогательный процесс с правами администратора.");
    }

    /// <summary>exec: выполнить файл под admin. Возвращает (код, stdout, stderr).</summary>
    public async Task<(int ExitCode, string Stdout, string Stderr)> ExecAsync(
        string exe, string args, string? stdin = null, CancellationToken ct = default)
    {
        var reply = await RequestAsync($"exec {B64(exe)} {B64(args)} {B64(stdin ?? "")}", ct);
        // The reply has the form "<tag> <exit code> <b64 stdout> <b64 stderr>". Stdout and stderr
        // are Base64, so they never contain the separator spaces.
        var parts = reply.Split(' ', 4);
        if (parts.Length < 4 || !int.TryParse(parts[1], out var code))
            throw new Vpn.VpnEngineUnavailable("Вспомогательный процесс ответил некорректно.");
        return (code, Unb64(parts[2]), Unb64(parts[3]));
    }

    /// <summary>start: запустить процесс детачированно (для wireguard-go), вернуть PID.</summary>
    public async Task<int> StartProcessAsync(string exe, string args, string? cwd, string? logFile, CancellationToken ct = default)
    {
        var reply = await RequestAsync($"start {B64(exe)} {B64(args)} {B64(cwd ?? "")} {B64(logFile ?? "")}", ct);
        var parts = reply.Split(' ', 3);
        if (parts.Length < 3 || !int.TryParse(parts[1], out var pid))
            throw new Vpn.VpnEngineUnavailable("Не удалось запустить wireguard-go.");
        // A PID of zero or less means the start failed; the third field then holds the error text.
        if (pid <= 0) throw new Vpn.VpnEngineUnavailable(Unb64(parts[2]));
        return pid;
    }

    /// <summary>kill: принудительно завершить процессы по имени образа.</summary>
    public async Task KillByNameAsync(string image, CancellationToken ct = default)
    {
        await RequestAsync($"kill {B64(image)}", ct);
    }

    /// <summary>uapi-set: передать конфигурацию в UAPI wireguard-go, вернуть его ответ.</summary>
    public Task<string> UapiSetAsync(string interfaceName, string configText, CancellationToken ct = default) =>
        RequestTextAsync($"uapi-set {B64(interfaceName)} {B64(configText)}", ct);

    /// <summary>uapi-get: ответ UAPI wireguard-go на get=1.</summary>
    public Task<string> UapiGetAsync(string interfaceName, CancellationToken ct = default) =>
        RequestTextAsync($"uapi-get {B64(interfaceName)}", ct);

    /// <summary>uapi-check: принимает ли UAPI-канал интерфейса соединение.</summary>
    public async Task<bool> UapiCanConnectAsync(string interfaceName, int timeoutMs = 1000, CancellationToken ct = default) =>
        await RequestTextAsync($"uapi-check {B64(interfaceName)} {B64(timeoutMs.ToString())}", ct) == bool.TrueString;

    /// <summary>split: заблокировать сеть этим приложениям; пустой список снимает блокировку.</summary>
    public Task SetSplitTunnelAsync(IReadOnlyList<string> apps, CancellationToken ct = default) =>
        RequestTextAsync("split" + string.Concat(apps.Select(app => " " + B64(app))), ct);

    private async Task<bool> PingAsync(CancellationToken ct)
    {
        // A helper that crashed or has not made its pipe yet must not hold the polling loop, so the
        // pipe connect of one ping waits 100 ms at most.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(100);
        // The ping goes through RequestAsync, which calls EnsureAsync again; that call returns
        // early because _started is already set.
        try { return await RequestAsync("ping", timeout.Token) == "pong"; }
        catch { return false; }
    }

    private async Task<string> RequestAsync(string request, CancellationToken ct)
    {
        if (_failed) throw new Vpn.VpnEngineUnavailable("Для работы VPN требуются права администратора.");
        await EnsureAsync(ct);
        // The helper is served one request at a time; each request opens its own pipe connection.
        await _pipeLock.WaitAsync(ct);
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ct);
            var data = Encoding.UTF8.GetBytes(request + "\n");
            await pipe.WriteAsync(data, ct);
            await pipe.FlushAsync(ct);
            var buffer = new byte[4096];
            var sb = new StringBuilder();
            while (true)
            {
                // The reply ends at the first newline; anything after it is dropped, and closing
                // the pipe also ends the reply.
                var read = await pipe.ReadAsync(buffer, ct);
                if (read <= 0) break;
                var chunk = Encoding.UTF8.GetString(buffer, 0, read);
                var nl = chunk.IndexOf('\n');
                if (nl >= 0) { sb.Append(chunk, 0, nl); break; }
                sb.Append(chunk);
            }
            return sb.ToString();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new Vpn.VpnEngineUnavailable("Сбой вспомогательного процесса: " + ex.Message);
        }
        finally { _pipeLock.Release(); }
    }

    /// <summary>
    /// The uapi and split replies are "ok &lt;b64 text&gt;"; a failure is "err 0 &lt;b64 error&gt;".
    /// </summary>
    private async Task<string> RequestTextAsync(string request, CancellationToken ct)
    {
        var parts = (await RequestAsync(request, ct)).Split(' ');
        if (parts[0] == "ok" && parts.Length == 2) return Unb64(parts[1]);
        throw new Vpn.VpnEngineUnavailable(parts.Length == 3 ? Unb64(parts[2]) : "Вспомогательный процесс ответил некорректно.");
    }

    public void Dispose() { }

    /// <summary>
    /// Base64 keeps spaces and newlines in the arguments from breaking the space-separated,
    /// line-ended protocol.
    /// </summary>
    private static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
    /// <summary>
    /// A malformed field gives an empty string rather than an exception.
    /// </summary>
    private static string Unb64(string value)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return ""; }
    }
}
