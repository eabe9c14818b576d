/*
 * Hosts the Servers and VPN pages and the profile fields. It builds their view models from the
 * shared AppContainer and connects them through events: picking a server moves it into the VPN
 * page and saves the choice. LoadAllAsync loads everything in one sequence, and the first failure
 * stops the rest and is shown in ErrorText. Logout first disconnects a running VPN, then clears
 * the session and raises LoggedOut.
 */
using System.Windows;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Update;
using SelnoNor.App.Ui.Servers;
using SelnoNor.App.Ui.Split;
using SelnoNor.App.Ui.Subscription;
using SelnoNor.App.Ui.Update;
using SelnoNor.App.Ui.Vpn;

namespace SelnoNor.App.Ui.Main;

/// <summary>
/// Главное окно: вкладки «Серверы», «VPN», «Профиль». Загружает себя при показе (Loaded), App
/// вызывает LoadAllAsync при каждом показе из трея.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppContainer _container;
    private readonly ServersViewModel _servers;
    private readonly VpnViewModel _vpn;
    /// <summary>
    /// Non-null while an update window is open, which stops a second one from opening.
    /// </summary>
    private UpdateWindow? _updateWindow;

    public MainWindow(AppContainer container)
    {
        InitializeComponent();
        _container = container;
        _servers = new ServersViewModel(container.ServersRepository);
        _vpn = new VpnViewModel(container.ServersRepository, container.ProfileRepository,
            container.SubscriptionRepository, container.SettingsStore, container.VpnController);
        ServersPage.DataContext = _servers;
        VpnPage.DataContext = _vpn;

        _servers.ServerChosen += OnServerChosen;
        _vpn.OpenSubscriptionRequested += OpenSubscription;
        _vpn.OpenSplitRequested += OpenSplit;
        Loaded += async (_, _) => await LoadAllAsync();
    }

    public event Action? LoggedOut;

    public async Task LoadAllAsync()
    {
        // Cleared first, so an error from an earlier load does not stay after a successful reload.
        ErrorText.Text = "";
        try
        {
            // The subscription status comes before the pings, which can take minutes.
            await _vpn.InitAsync();
            await _servers.LoadAsync();
            var selectedId = await _container.ServersRepository.SelectedServerIdAsync();
            // The saved selection applies only if that server is still in the loaded list;
            // otherwise the VPN page keeps whatever server it had.
            var selected = _servers.Items.OfType<ServerRowVm>().FirstOrDefault(r => r.Server.Id == selectedId);
            if (selected is not null) _vpn.ApplyServer(selected.Server);

            EmailText.Text = (await _container.ProfileRepository.MeAsync()).Email;
            ReferralText.Text = (await _container.ProfileRepository.ReferralAsync()).Code;
            // Runs on every load, so the device is registered again each time the window is shown.
            await _container.ProfileRepository.RegisterDeviceAsync(_container.DeviceId);

            // Last in the sequence, so an earlier failure skips the update check.
            await CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ErrorParser.Message(ex);
        }
    }

    /// <summary>
    /// async void because it is an event handler. The VPN page and the tab switch happen before the
    /// saved selection is written.
    /// </summary>
    private async void OnServerChosen(VpnServerDto server)
    {
        _vpn.ApplyServer(server);
        Tabs.SelectedIndex = (int)MainTab.Vpn;
        await _container.ServersRepository.SetSelectedServerAsync(server.Id);
    }

    private void OpenSubscription()
    {
        var window = new SubscriptionWindow(new SubscriptionViewModel(_container.SubscriptionRepository)) { Owner = this };
        // The subscription status is read again after the window closes, so a purchase made there
        // shows up on the VPN page.
        window.Closed += async (_, _) => await _vpn.RefreshSubscriptionAsync();
        window.Show();
    }

    private void OpenSplit()
    {
        new SplitWindow(new SplitTunnelViewModel(_container.AppsProvider, _container.ProfileRepository, _container.SettingsStore))
        {
            Owner = this,
        }.Show();
    }

    private async Task CheckForUpdateAsync()
    {
        // Returns at once while an update window is open.
        if (_updateWindow is not null) return;
        var checker = new UpdateChecker(_container.Api);
        var release = await checker.CheckAsync();
        // No window is shown when there is no release or when the user already dismissed this
        // version.
        if (release is null || release.Version == await _container.SettingsStore.DismissedUpdateVersionAsync()) return;

        var vm = new UpdateViewModel(release, checker);
        // The save is not awaited, so the handler returns immediately.
        vm.Dismissed += () => _ = _container.SettingsStore.SetDismissedUpdateVersionAsync(vm.DismissedVersion);
        _updateWindow = new UpdateWindow(vm) { Owner = this };
        // The installer now runs and replaces the app.
        _updateWindow.UpdateReady += () => Dispatcher.Invoke(() => Application.Current.Shutdown());
        // Clearing the field lets a later load offer the update again.
        _updateWindow.Closed += (_, _) => _updateWindow = null;
        _updateWindow.Show();
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disconnects first while the session is still valid, and only if the controller
            // reports it is running.
            if (_container.VpnController.IsRunning) await _vpn.DisconnectAsync();
            await _container.AuthRepository.LogoutAsync();
            // Raised only after logout finishes; an exception from the disconnect stops it, and
            // that exception is shown in ErrorText.
            LoggedOut?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ErrorParser.Message(ex);
        }
    }
}
