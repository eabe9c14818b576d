/*
 * Builds the shared services once, in dependency order: a per-user data folder under
 * ApplicationData, token and settings stores rooted in it, the API client and its API surface, the
 * probe client, the WireGuard engine wrapped by the VPN controller and the installed-apps
 * provider, then the repositories built from those. Every repository receives these same
 * instances, so tokens and settings are shared between them. Dispose releases only the API client
 * and the engine.
 */
using System.IO;
using System.Reflection;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Storage;
using SelnoNor.App.Core.Apps;
using SelnoNor.App.Core.Probe;
using SelnoNor.App.Core.Vpn;
using SelnoNor.App.Data;

namespace SelnoNor.App;

/// <summary>
/// Контейнер зависимостей: живёт на Application и переживает смену окна
/// (вход → главное окно; выход → обратно на вход).
/// </summary>
public sealed class AppContainer : IDisposable
{
    public string DataDirectory { get; }
    public TokenStore TokenStore { get; }
    public SettingsStore SettingsStore { get; }
    public ApiClient ApiClient { get; }
    public ApiService Api { get; }
    public ProbeClient Probe { get; }
    public VpnController VpnController { get; }
    public InstalledAppsProvider AppsProvider { get; }

    public AuthRepository AuthRepository { get; }
    public ServersRepository ServersRepository { get; }
    public SubscriptionRepository SubscriptionRepository { get; }
    public ProfileRepository ProfileRepository { get; }

    private readonly WindowsWireGuardEngine _engine;

    public AppContainer()
    {
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelnoNor");
        // Created before the stores, which are handed this path.
        Directory.CreateDirectory(DataDirectory);

        TokenStore = new TokenStore(DataDirectory);
        SettingsStore = new SettingsStore(DataDirectory);
        ApiClient = new ApiClient(TokenStore, ApiBaseUrl());
        Api = ApiClient.Api;
        Probe = new ProbeClient();
        _engine = new WindowsWireGuardEngine
        {
            ErrorReported = r => _ = SendReportAsync(r), // ReportClientError
        };
        VpnController = new VpnController(_engine);
        AppsProvider = new InstalledAppsProvider();

        AuthRepository = new AuthRepository(Api, ApiClient, TokenStore);
        ServersRepository = new ServersRepository(Api, SettingsStore, Probe);
        SubscriptionRepository = new SubscriptionRepository(Api);
        ProfileRepository = new ProfileRepository(Api);
    }

    private async Task SendReportAsync(ClientErrorReportRequest report)
    {
        try
        {
            await Api.ReportClientErrorAsync(report);
        }
        catch
        {
            // ошибка отправки telemetry не должна мешать UX
        }
    }

    /// <summary>
    /// Computed on each read through DeviceId.Get; nothing is cached here.
    /// </summary>
    public string DeviceId => Core.Util.DeviceId.Get();

    /// <summary>Прод-URL API: вшит в бинарник атрибутом метаданных сборки.</summary>
    private static string ApiBaseUrl()
    {
        foreach (var attr in typeof(AppContainer).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        {
            // The first metadata attribute with this key and a non-blank value wins; blank values
            // are skipped, and if none qualifies the built-in default below is used.
            if (attr is AssemblyMetadataAttribute meta && meta.Key == "SelnoNor.ApiBaseUrl" && !string.IsNullOrWhiteSpace(meta.Value))
                return meta.Value;
        }
        return "https://vpn-api.example/api"; // кодовый дефолт
    }

    public void Dispose()
    {
        // Other services held by the container are not disposed by this method.
        ApiClient.Dispose();
        _engine.Dispose();
    }
}
