/*
 * Drives the VPN tab: it mirrors the controller's state and traffic as bindable properties, keeps
 * the selected server and subscription status, and runs connect and disconnect. A connect first
 * passes the subscription check, then under one 120-second limit loads or creates the device
 * WireGuard keys, asks the servers repository for a configuration, reads the blacklist and hands
 * everything to the controller. Busy is the shared guard: connect and disconnect return early
 * while it is set and clear it on exit. The selection arrives only through ApplyServer.
 */
using Brush = System.Windows.Media.Brush;
using System.Windows.Input;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Storage;
using SelnoNor.App.Core.Vpn;
using SelnoNor.App.Data;
using SelnoNor.App.Infrastructure;
using SelnoNor.App.Ui.Theme;

namespace SelnoNor.App.Ui.Vpn;

/// <summary>
/// ViewModel VPN-вкладки: выбор сервера, статус подключения, трафик сессии, подписка;
/// кнопка подключения: ключи устройства → конфигурация от сервера → исключения → движок VPN.
/// </summary>
public sealed class VpnViewModel : ObservableObject
{
    private readonly ServersRepository _servers;
    private readonly ProfileRepository _profiles;
    private readonly SubscriptionRepository _subscriptions;
    private readonly SettingsStore _settings;
    private readonly VpnController _vpn;

    public VpnViewModel(ServersRepository servers, ProfileRepository profiles,
        SubscriptionRepository subscriptions, SettingsStore settings, VpnController vpn)
    {
        _servers = servers;
        _profiles = profiles;
        _subscriptions = subscriptions;
        _settings = settings;
        _vpn = vpn;

        // Controller changes are re-raised for every derived property at once, because state,
        // status text, colours and traffic texts all read the controller live rather than caching
        // it.
        _vpn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(VpnController.State) or nameof(VpnController.Traffic))
                NotifyChanged(
                    nameof(State), nameof(IsConnected), nameof(IsConnecting),
                    nameof(StatusText), nameof(StatusBrush), nameof(StatusColorHex),
                    nameof(RxText), nameof(TxText), nameof(ShowTraffic));
        };

        // The toggle is enabled only while no connect or disconnect is running; Busy is the same
        // flag both methods check.
        ToggleCommand = new AsyncRelayCommand(ToggleAsync, () => !Busy);
        OpenSubscriptionCommand = new RelayCommand(() => OpenSubscriptionRequested?.Invoke());
        OpenSplitCommand = new RelayCommand(() => OpenSplitRequested?.Invoke());
    }

    public event Action? OpenSubscriptionRequested;
    public event Action? OpenSplitRequested;

    // -- состояния --

    public VpnConnectionState State => _vpn.State;

    public bool IsConnected => State == VpnConnectionState.Connected;

    /// <summary>
    /// Busy is included so the view shows progress during key generation and the API calls, before
    /// the controller itself reports Connecting.
    /// </summary>
    public bool IsConnecting => State is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting || Busy;

    public string StatusText => _vpn.StatusText;

    /// <summary>
    /// Anything other than Connected or Error, including Connecting, uses the secondary text
    /// colour; StatusColorHex below follows the same three cases as a string.
    /// </summary>
    public Brush StatusBrush => State switch
    {
        VpnConnectionState.Connected => Colors.Brush(Colors.Success),
        VpnConnectionState.Error => Colors.Brush(Colors.Danger),
        _ => Colors.Brush(Colors.TextSecondary),
    };

    public string StatusColorHex => State switch
    {
        VpnConnectionState.Connected => "#2ECC71",
        VpnConnectionState.Error => "#E74C3C",
        _ => "#9B9BB0",
    };

    public bool ShowTraffic => IsConnected;

    public string RxText => FormatBytes(_vpn.Traffic.RxBytes);

    public string TxText => FormatBytes(_vpn.Traffic.TxBytes);

    // -- выбор сервера --

    public VpnServerDto? Selected
    {
        get => _selected;
        private set => SetProperty(ref _selected, value);
    }

    // -- подписка --

    public SubscriptionStatusDto? Subscription
    {
        get => _subscription;
        private set
        {
            // The dependent subscription properties are re-announced only when SetProperty reports
            // a change.
            if (SetProperty(ref _subscription, value))
                NotifyChanged(nameof(HasActiveSubscription), nameof(SubscriptionText), nameof(SubscriptionActive));
        }
    }

    public bool HasActiveSubscription
        => Subscription?.HasActive == true;

    public string SubscriptionText
    {
        get
        {
            if (!HasActiveSubscription)
                return "Необходима для подключения";
            // An active subscription without an end date shows plain text; with one, the date goes
            // through FormatDate.
            var until = Subscription?.Subscription?.ValidUntil;
            return until is not null ? "Активна до " + FormatDate(until) : "Активна";
        }
    }

    public bool SubscriptionActive => HasActiveSubscription;

    // -- busy/ошибка/воронка --

    public bool Busy
    {
        get => _busy;
        set
        {
            if (SetProperty(ref _busy, value))
                NotifyChanged(nameof(IsConnecting));
        }
    }

    public string? Error
    {
        get => _error;
        set => SetProperty(ref _error, value);
    }

    public string? Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    // -- команды --

    public ICommand ToggleCommand { get; }
    public ICommand OpenSubscriptionCommand { get; }
    public ICommand OpenSplitCommand { get; }

    // -- действия --

    public async Task InitAsync()
    {
        await RefreshSubscriptionAsync();
    }

    /// <summary>Применить сервер, выбранный на странице «Серверы», на главном экране подключения.</summary>
    public void ApplyServer(VpnServerDto server) => Selected = server;

    public async Task RefreshSubscriptionAsync()
    {
        try
        {
            Subscription = await _subscriptions.GetStatusAsync();
        }
        catch
        {
            // нет сети / не вошли — оставим как есть
        }
    }

    /// <summary>
    /// Подключение к выбранному серверу при активной подписке; общий таймаут 120 с, на выходе Busy=false.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (Busy) return;
        var server = Selected;
        // Checks run in order: already busy, no server selected (only a message), no active
        // subscription (the view is asked to open the subscription page instead); none of them
        // touches Busy or Error.
        if (server == null) { Message = "Выберите сервер"; return; }
        if (Subscription?.HasActive != true)
        {
            OpenSubscriptionRequested?.Invoke();
            return;
        }

        Busy = true;   // чтобы гонка с ToggleAsync не запустила два подключения
        Error = null;
        App.Trace("Vpn.ConnectAsync: start");
        try
        {
            // The same token limits the whole chain inside ConnectCoreAsync and also ends the
            // delay task below, so either the work or the timer finishes first.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));

            // -- ГЛОБАЛЬНЫЙ ТАЙМАУТ 120 с: подстраховка от зависания всего подключения --
            var connectTask = ConnectCoreAsync(server, timeout.Token);
            // A delay with an infinite wait completes only when the token is cancelled, so WhenAny
            // returns it only after 120 seconds pass without connectTask finishing.
            if (await Task.WhenAny(connectTask, Task.Delay(Timeout.Infinite, timeout.Token)) != connectTask)
            {
                App.Trace("Vpn.ConnectAsync: TIMEOUT 120s");
                const string msg = "Таймаут подключения (120 с). Проверьте интернет и попробуйте снова.";
                Error = msg;
                Message = msg;
                ObserveOrphan(connectTask);
                return;
            }
            // Awaiting the finished task rethrows its exception, including a cancellation raised
            // by the token, into the catch below.
            await connectTask;
        }
        catch (Exception ex)
        {
            App.Trace($"Vpn.ConnectAsync: ERROR {ex.GetType().Name}: {ex.Message}");
            var msg = ErrorParser.Message(ex);
            Error = msg;
            Message = msg;
        }
        finally
        {
            Busy = false;
            App.Trace("Vpn.ConnectAsync: done");
        }
    }

    /// <summary>Само подключение (ключи, конфигурация, исключения, движок); вызывается под таймаутом.</summary>
    private async Task ConnectCoreAsync(VpnServerDto server, CancellationToken ct)
    {
        App.Trace("Vpn.ConnectCoreAsync: step1 wg-keys");
        // -- 1. ключи WireGuard устройства: сохранённые или новые --
        var (privateKey, publicKey) = await _settings.GetWgKeysAsync();
        if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(publicKey))
        {
            var keys = await WireGuardKeys.GenerateAsync(ct);
            privateKey = keys.PrivateKey;
            publicKey = keys.PublicKey;
            await _settings.SaveWgKeysAsync(privateKey, publicKey);
            App.Trace("Vpn.ConnectCoreAsync: keys generated");
        }

        // -- 2. конфигурация подключения от сервера --
        App.Trace("Vpn.ConnectCoreAsync: step2 peer-api");
        // Only the public key is sent to the server; the private key goes straight to the
        // controller.
        var config = await _servers.ConnectAsync(server, publicKey);
        App.Trace("Vpn.ConnectCoreAsync: step2 OK");

        // -- 3. исключения из blacklist --
        App.Trace("Vpn.ConnectCoreAsync: step3 blacklist");
        var blacklist = await _profiles.GetBlacklistAsync();
        App.Trace($"Vpn.ConnectCoreAsync: step3 OK, count={blacklist.Count}");
        // Only enabled blacklist entries are excluded, passed as package names; with none enabled
        // the list is empty.
        var excluded = blacklist.Where(b => b.Enabled).Select(b => b.PackageName).ToList();

        App.Trace("Vpn.ConnectCoreAsync: step4 engine");
        await _vpn.ConnectAsync(config, privateKey, publicKey, excluded, ct);
        App.Trace("Vpn.ConnectCoreAsync: step4 OK");
        Message = $"Подключено: {server.Name}";
    }

    /// <summary>Корректно отключить; если был активный сервер — сообщить ему об отключении. Ограничен 30 с, на выходе Busy=false.</summary>
    public async Task DisconnectAsync()
    {
        if (Busy) return;
        Busy = true;
        App.Trace("Vpn.DisconnectAsync: start");
        // There is no catch here: a failing controller disconnect propagates to the caller, with
        // Busy still reset by the finally.
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The server id is read before the controller disconnects, so the server can still be
            // told about it afterwards.
            var serverId = _vpn.ActiveServer?.ServerId;
            var disconnectTask = _vpn.DisconnectAsync(timeout.Token);
            // Same timer pattern as ConnectAsync with a 30-second limit; on timeout the disconnect
            // is abandoned but the server notice below is still sent.
            if (await Task.WhenAny(disconnectTask, Task.Delay(Timeout.Infinite, timeout.Token)) != disconnectTask)
            {
                App.Trace("Vpn.DisconnectAsync: TIMEOUT 30s");
                ObserveOrphan(disconnectTask);
            }
            else
            {
                await disconnectTask;
            }
            if (serverId is not null)
            {
                try { await _servers.DisconnectAsync(serverId); } catch { /* сервер уже не отдаёт соединение — не страшно */ }
            }
        }
        finally
        {
            Busy = false;
            App.Trace("Vpn.DisconnectAsync: done");
        }
    }

    public async Task ToggleAsync()
    {
        // The choice rests only on Connected; every other state, including Error, goes to
        // ConnectAsync.
        if (IsConnected)
            await DisconnectAsync();
        else
            await ConnectAsync();
    }

    /// <summary>На выходе из приложения: полный teardown VPN.</summary>
    public async Task TeardownAsync()
    {
        await _vpn.TeardownAsync();
    }

    /// <summary>
    /// Наблюдатель «осиротевшего» Task: брошенный по таймауту Task при последующем
    /// сбое не должен превращаться в UnobservedTaskException.
    /// </summary>
    private static void ObserveOrphan(Task task)
    {
        // OnlyOnFaulted runs the continuation just for faulted tasks, and reading Exception marks
        // the fault observed; TaskScheduler.Default keeps it off the UI context.
        task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 Б";
        string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double d = bytes;
        int i = 0;
        // Divides by 1024 until below 1024 or at terabytes: 1536 bytes gives d = 1.5, i = 1, shown
        // as 1.5 КБ with the culture's decimal separator; under 1024 the exact byte count is
        // printed, and zero or negative gives 0 Б.
        while (d >= 1024.0 && i < units.Length - 1) { d /= 1024.0; i++; }
        return i == 0 ? $"{bytes} {units[i]}" : $"{d:F1} {units[i]}";
    }

    /// <summary>Дата-время ISO-8601 → локальная «yyyy-MM-dd». При невалидном вводе — исходная строка.</summary>
    private static string FormatDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "—";
        // TryParse uses the current culture; a timestamp with an offset is converted to local time
        // before formatting, so the shown day can differ from the one in the string. Unparseable
        // text is returned unchanged and blank input gives a dash.
        return DateTimeOffset.TryParse(iso, out var parsed) ? parsed.LocalDateTime.ToString("yyyy-MM-dd") : iso;
    }

    private bool _busy;
    private string? _error;
    private string? _message;
    private VpnServerDto? _selected;
    private SubscriptionStatusDto? _subscription;
}
