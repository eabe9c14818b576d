/*
 * Loads the launchable installed apps and marks each as excluded when its package name is among
 * the enabled entries of the profile's blacklist; the user can then flip those marks and save them
 * back. LoadAsync must run before Toggle or SaveAsync have any rows to work on. SaveAsync sends
 * only the excluded rows to the profile, then writes the same list to the local settings cache.
 * Loading and Saving also act as re-entry guards, and results reach the window through Error and
 * MessageRaised.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SelnoNor.App.Core.Apps;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Storage;
using SelnoNor.App.Data;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Split;

/// <summary>
/// Список установленных приложений для исключения из туннеля.
/// </summary>
public sealed class SplitTunnelViewModel : ObservableObject
{
    private readonly InstalledAppsProvider _appsProvider;
    private readonly ProfileRepository _profile;
    private readonly SettingsStore _settings;

    public ObservableCollection<AppRowVm> Apps { get; } = new();
    public ICommand ToggleCommand { get; }
    public ICommand SaveCommand { get; }

    private bool _loading;
    private bool _saving;
    private string? _error;

    public bool Loading { get => _loading; set => SetProperty(ref _loading, value); }
    public bool Saving { get => _saving; set => SetProperty(ref _saving, value); }
    public string? Error { get => _error; set => SetProperty(ref _error, value); }

    public event Action<string>? MessageRaised;

    public SplitTunnelViewModel(
        InstalledAppsProvider appsProvider,
        ProfileRepository profile,
        SettingsStore settings)
    {
        _appsProvider = appsProvider;
        _profile = profile;
        _settings = settings;
        // The parameter is cast to string without a check, so the bound command parameter must be
        // the row's package name.
        ToggleCommand = new RelayCommand(p => Toggle((string)p!));
        SaveCommand = new AsyncRelayCommand(SaveAsync);
    }

    public async Task LoadAsync()
    {
        // A second call while one is running returns at once instead of filling Apps twice.
        if (Loading) return;
        Loading = true;
        Error = null;
        try
        {
            // Disabled entries are dropped, and the set compares ignoring case, so a blacklisted
            // "com.A" marks an app whose package is "com.a".
            var excluded = (await _profile.GetBlacklistAsync())
                .Where(b => b.Enabled)
                .Select(b => b.PackageName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var apps = await _appsProvider.GetLaunchableAppsAsync();
            // Apps is cleared only after both fetches succeed, so a failure in either keeps the
            // previous rows.
            Apps.Clear();
            foreach (var app in apps)
                Apps.Add(new AppRowVm(app, excluded.Contains(app.PackageName)));
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
        }
        finally
        {
            Loading = false;
        }
    }

    public void Toggle(string packageName)
    {
        // This lookup is ordinal and case-sensitive, unlike the load. An unknown name is ignored,
        // and with duplicate names only the first row flips.
        var row = Apps.FirstOrDefault(a => a.PackageName == packageName);
        if (row is null) return;
        row.Excluded = !row.Excluded;
    }

    public async Task SaveAsync()
    {
        if (Saving) return;
        Saving = true;
        Error = null;
        try
        {
            // Only excluded rows are sent, each marked enabled, so un-excluding an app drops it
            // from the list instead of storing it as disabled.
            var items = Apps
                .Where(a => a.Excluded)
                .Select(a => new BlacklistItemDto
                {
                    PackageName = a.PackageName,
                    AppName = a.AppName,
                    Enabled = true,
                })
                .ToList();
            await _profile.UpdateBlacklistAsync(items);
            // The cache is written only after the profile update returns without throwing. If
            // caching throws, the profile already holds the new list but the error path still
            // runs.
            await CacheLocallyAsync(items);
            MessageRaised?.Invoke($"Сохранено: {items.Count} приложений");
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
            MessageRaised?.Invoke(ErrorParser.Message(ex));
        }
        finally
        {
            Saving = false;
        }
    }

    private async Task CacheLocallyAsync(List<BlacklistItemDto> items)
    {
        await _settings.CacheBlacklistAsync(items.Select(b => new BlacklistCacheItem
        {
            PackageName = b.PackageName,
            AppName = b.AppName,
            Enabled = b.Enabled,
        }).ToList());
    }
}

/// <summary>
/// Holds one row per installed app. Excluded raises change notification, so bindings see the flips
/// made by Toggle.
/// </summary>
public sealed class AppRowVm : ObservableObject
{
    private bool _excluded;

    public AppRowVm(InstalledApp app, bool excluded)
    {
        App = app;
        _excluded = excluded;
    }

    public InstalledApp App { get; }
    public string PackageName => App.PackageName;
    public string AppName => App.AppName;

    public bool Excluded
    {
        get => _excluded;
        set => SetProperty(ref _excluded, value);
    }
}
