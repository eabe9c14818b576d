/*
 * Drives one WireGuard tunnel through an injected engine and exposes its state, traffic counters
 * and active server as change-notifying properties. ConnectAsync sets Connecting, builds a tunnel
 * spec whose text comes from WgConfigWriter, starts the engine, then polls statistics until a
 * handshake is reported; only then does the state become Connected and a background loop refresh
 * Traffic once a second. The polling loop, DisconnectAsync and TeardownAsync share the
 * cancellation source and the state field, and the loop moves the controller to Error when the
 * engine stops answering. A failed connect leaves Error and a cleared ActiveServer.
 */
using SelnoNor.App.Core.Network;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// Владеет жизненным циклом VPN-туннеля: состояние (Подключается / Подключён / Ошибка) и опрос счётчиков
/// трафика. Сам VPN-движок инжектируется.
/// </summary>
public sealed class VpnController : ObservableObject, IDisposable
{
    /// <summary>
    /// Pause between statistics reads in the polling loop; the liveness check follows each pause,
    /// so a dead engine is noticed about one interval after the last read.
    /// </summary>
    private const int StatsIntervalMs = 1000;

    private readonly IWireGuardEngine _engine;
    /// <summary>
    /// Written only through the State setter, so the dependent properties are always announced with
    /// it.
    /// </summary>
    private VpnConnectionState _state = VpnConnectionState.Disconnected;
    private VpnTraffic _traffic = new();
    private WgClientConfigDto? _activeServer;
    private CancellationTokenSource? _statsCts;
    private Task? _statsTask;

    public VpnController(IWireGuardEngine engine)
    {
        _engine = engine;
    }

    public VpnConnectionState State
    {
        get => _state;
        private set
        {
            // SetProperty reports whether the value changed, so IsRunning and StatusText are
            // announced only on a real transition.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public VpnTraffic Traffic
    {
        get => _traffic;
        private set => SetProperty(ref _traffic, value);
    }

    public WgClientConfigDto? ActiveServer
    {
        get => _activeServer;
        private set => SetProperty(ref _activeServer, value);
    }

    /// <summary>
    /// Connecting counts as running, so a second ConnectAsync during setup is ignored and
    /// DisconnectAsync can still act on it.
    /// </summary>
    public bool IsRunning => State is VpnConnectionState.Connecting or VpnConnectionState.Connected;

    /// <summary>
    /// Disconnected and any other value fall to the default text.
    /// </summary>
    public string StatusText => State switch
    {
        VpnConnectionState.Connected => "Защищено",
        VpnConnectionState.Connecting => "Подключение…",
        VpnConnectionState.Disconnecting => "Отключение…",
        VpnConnectionState.Error => "Ошибка подключения",
        _ => "Не подключено",
    };

    public async Task ConnectAsync(WgClientConfigDto config, string privateKey, string publicKey, IReadOnlyList<string> excludedPackages, CancellationToken ct = default)
    {
        // Returns without error while Connecting or Connected; from Disconnected, Disconnecting or
        // Error a new attempt starts.
        if (IsRunning) return;

        State = VpnConnectionState.Connecting;
        // Set before the engine call so the target server is visible during Connecting; cleared
        // again on failure.
        ActiveServer = config;

        try
        {
            var spec = new WireGuardTunnelSpec(
                InterfaceName: "selnonor",
                ConfigText: WgConfigWriter.Build(config, privateKey, publicKey),
                PrivateKey: privateKey,
                PublicKey: publicKey,
                ExcludedPackages: excludedPackages);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 90-second budget covers both the engine start and the handshake wait, so a slow
            // start shortens the time left for the handshake.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));

            await _engine.ConnectAsync(spec, timeoutCts.Token);

            // Ждём реального WireGuard-рукопожатия.
            var gotHandshake = await WaitForHandshakeAsync(TimeSpan.FromSeconds(10), timeoutCts.Token);
            // No handshake within 10 seconds: the engine is stopped and the VpnException is caught
            // below, which rethrows its message as a new VpnException after setting Error.
            if (!gotHandshake)
            {
                await _engine.DisconnectAsync();
                throw new VpnException("Нет связи с сервером (WireGuard-рукопожатие не прошло). Проверьте интернет-соединение и попробуйте снова.");
            }

            State = VpnConnectionState.Connected;
            // Polling starts only after State is Connected, because the loop ends as soon as State
            // is anything else.
            StartStatsPolling();
        }
        catch (Exception ex)
        {
            // An engine that came up but failed the handshake check is stopped too.
            if (_engine.State == VpnConnectionState.Connected)
            {
                try { await _engine.DisconnectAsync(); } catch { /* движок уже мог упасть */ }
            }
            State = VpnConnectionState.Error;
            ActiveServer = null;
            // A cancellation, by the caller's token or the 90-second deadline, is reported as a
            // timeout.
            throw new VpnException(ct.IsCancellationRequested || ex is OperationCanceledException
                ? "Подключение прервано по таймауту."
                : ex.Message);
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Disconnected, Disconnecting and Error return at once; for Error, TeardownAsync is the
        // method that still asks the engine to stop.
        if (!IsRunning) return;

        State = VpnConnectionState.Disconnecting;
        // With State already Disconnecting and the token cancelled, the loop ends instead of
        // reporting the stopping engine as dead.
        StopStatsPolling();

        try
        {
            await _engine.DisconnectAsync(ct);
        }
        catch
        {
            // Игнор: интерфейс уже мог быть удалён.
        }
        finally
        {
            // Runs whether or not the engine call threw, so the controller ends Disconnected with
            // zeroed counters.
            State = VpnConnectionState.Disconnected;
            Traffic = new VpnTraffic();
            ActiveServer = null;
        }
    }

    /// <summary>
    /// Выход из приложения: безусловно рвём VPN, чтобы завершающийся процесс не оставил туннель
    /// в полуготовом состоянии.
    /// </summary>
    public async Task TeardownAsync()
    {
        StopStatsPolling();
        try
        {
            // Error is included: its engine may still be up when stopping it failed. Only
            // Disconnecting is skipped.
            if (State is VpnConnectionState.Connected or VpnConnectionState.Connecting or VpnConnectionState.Error)
            {
                await _engine.DisconnectAsync();
            }
        }
        catch
        {
            // Best-effort cleanup при выходе: любой сбой движка не должен препятствовать выходу приложения.
        }
        finally
        {
            State = VpnConnectionState.Disconnected;
            Traffic = new VpnTraffic();
            ActiveServer = null;
        }
    }

    private async Task<bool> WaitForHandshakeAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Reads statistics every 500 ms until one reports a handshake age or the timeout passes;
        // 10 seconds allows about 20 reads. Cancellation during the delay returns false, but an
        // exception from GetStatisticsAsync propagates to ConnectAsync.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            var stats = await _engine.GetStatisticsAsync(ct);
            // A null HandshakeSecAgo, the VpnTraffic default, means no handshake yet.
            if (stats.HandshakeSecAgo is not null) return true;
            try
            {
                await Task.Delay(500, ct);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return false;
    }

    private void StartStatsPolling()
    {
        // Cancels any earlier loop's token before the new source is created.
        StopStatsPolling();
        _statsCts = new CancellationTokenSource();
        _statsTask = Task.Run(async () =>
        {
            var ct = _statsCts.Token;
            try
            {
                // Each cycle reads statistics, waits one interval, then checks that the engine is
                // alive.
                while (!ct.IsCancellationRequested && State == VpnConnectionState.Connected)
                {
                    Traffic = await _engine.GetStatisticsAsync(ct);
                    try
                    {
                        await Task.Delay(StatsIntervalMs, ct);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    // Если движок умер — выходим из цикла опроса и уводим контроллер в Error, чтобы UI не врал.
                    if (!await _engine.IsAliveAsync(ct))
                    {
                        // Dead engine: the tunnel is stopped, counters zeroed and State set to
                        // Error; StopStatsPolling then cancels and disposes this loop's own
                        // source.
                        await _engine.DisconnectAsync(ct);
                        Traffic = new VpnTraffic();
                        State = VpnConnectionState.Error;
                        StopStatsPolling();
                        break;
                    }
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Движок перестал отвечать — тоже Error, а не вечный «Подключён».
                try { await _engine.DisconnectAsync(); } catch { /* движок уже мог упасть */ }
                // Reached only for failures raised while the token was not cancelled, so a stop
                // request never produces Error.
                Traffic = new VpnTraffic();
                State = VpnConnectionState.Error;
                StopStatsPolling();
            }
        }, _statsCts.Token);
    }

    private void StopStatsPolling()
    {
        // A repeat call does nothing once the field is null.
        _statsCts?.Cancel();
        _statsCts?.Dispose();
        _statsCts = null;
    }

    public void Dispose()
    {
        // Only polling is cancelled here; the engine is stopped by DisconnectAsync or
        // TeardownAsync.
        StopStatsPolling();
    }
}
