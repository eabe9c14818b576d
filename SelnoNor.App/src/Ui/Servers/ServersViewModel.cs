/*
 * Loads server groups from the repository into one flat list of country headers followed by their
 * server rows, then pings every row at the same time and updates each row's ping text and colour
 * in place. Selecting a header raises nothing; only a server row passes its DTO on. Both the first
 * build and the refresh after a ping get their display values from ServerRowVm.From.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Data;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Servers;

/// <summary>
/// Страница «Серверы»: заголовок страны, затем её серверы; после загрузки у каждого сервера
/// измеряется пинг. Выбранный сервер передаётся главному окну событием ServerChosen.
/// </summary>
public sealed class ServersViewModel : ObservableObject
{
    private readonly ServersRepository _servers;
    private bool _loading;
    private string? _error;
    private object? _selectedItem;

    public ServersViewModel(ServersRepository servers) => _servers = servers;

    /// <summary>CountryHeaderVm and ServerRowVm items, in the order the view lists them.</summary>
    public ObservableCollection<object> Items { get; } = new();

    public bool Loading { get => _loading; set => SetProperty(ref _loading, value); }
    public string? Error { get => _error; set => SetProperty(ref _error, value); }

    public event Action<VpnServerDto>? ServerChosen;

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value) && value is ServerRowVm row)
                ServerChosen?.Invoke(row.Server);
        }
    }

    public async Task LoadAsync()
    {
        // A second call made while a load is running returns at once and does not wait for the
        // running load.
        if (Loading) return;
        Loading = true;
        Error = null;
        try
        {
            var rows = new List<ServerRowVm>();
            // The list is cleared before the groups are fetched, so the view is empty during the
            // fetch and stays empty if the fetch throws.
            Items.Clear();
            foreach (var group in await _servers.GroupsAsync())
            {
                Items.Add(new CountryHeaderVm { Country = group.Country, FlagEmoji = group.FlagEmoji });
                foreach (var server in group.Servers)
                {
                    var row = ServerRowVm.From(server);
                    rows.Add(row);
                    Items.Add(row);
                }
            }
            // The pings run concurrently and this line waits for all of them; a failing ping ends
            // up in Error like a failed fetch.
            await Task.WhenAll(rows.Select(MeasureAsync));
        }
        catch (Exception ex)
        {
            Error = ErrorParser.Message(ex);
        }
        finally
        {
            // Resetting in finally lets a later LoadAsync run again after both success and
            // failure.
            Loading = false;
        }
    }

    /// <summary>
    /// After PingAsync, PingMs is read back from row.Server, so a new value appears only if the
    /// ping is recorded on that same DTO object.
    /// </summary>
    private async Task MeasureAsync(ServerRowVm row)
    {
        row.Measuring = true;
        await _servers.PingAsync(row.Server);
        // A temporary row is built only to reuse the ping colour rules; just the text and brush
        // are copied, and status text and colour keep their first values.
        var measured = ServerRowVm.From(row.Server);
        row.PingText = measured.PingText;
        row.PingBrush = measured.PingBrush;
        row.Measuring = false;
    }
}

public sealed class CountryHeaderVm
{
    public string FlagEmoji { get; init; } = "";
    public string Country { get; init; } = "";
}

public sealed class ServerRowVm : ObservableObject
{
    /// <summary>
    /// Name and Subtitle dereference Server, so every row must get one, as From does.
    /// </summary>
    public VpnServerDto Server { get; init; } = null!;

    public string Name => Server.Name;
    public string StatusText { get; init; } = "";
    public string Subtitle => $"{Server.City} · {Server.Ipv4}";

    private string? _pingText;
    public string? PingText { get => _pingText; set => SetProperty(ref _pingText, value); }

    /// <summary>
    /// The grey default matches the no-ping colour in From, so a row not yet measured looks like
    /// one with no ping.
    /// </summary>
    private Brush _pingBrush = Theme.Colors.Brush(Theme.Colors.TextSecondary);
    public Brush PingBrush { get => _pingBrush; set => SetProperty(ref _pingBrush, value); }

    private bool _measuring;
    public bool Measuring
    {
        get => _measuring;
        // Starting a measurement clears the old ping text so a stale value is not shown.
        set { if (SetProperty(ref _measuring, value) && value) PingText = null; }
    }

    /// <summary>
    /// Grey here matches the colour From uses for any status other than online, setup and error.
    /// </summary>
    private Brush _statusBrush = Theme.Colors.Brush(Theme.Colors.TextSecondary);
    public Brush StatusBrush { get => _statusBrush; set => SetProperty(ref _statusBrush, value); }

    /// <summary>
    /// Ping colours: under 60 ms green, 60–119 amber, 120 and above red; 45 ms is green, 120 ms
    /// red. No ping leaves the text empty and grey.
    /// </summary>
    public static ServerRowVm From(VpnServerDto server) => new()
    {
        Server = server,
        PingText = server.PingMs == null ? null : $"{server.PingMs} мс",
        PingBrush = server.PingMs switch
        {
            null => Theme.Colors.Brush(Theme.Colors.TextSecondary),
            < 60L => Theme.Colors.Brush(Theme.Colors.Success),
            < 120L => Theme.Colors.Brush(Theme.Colors.Warning),
            _ => Theme.Colors.Brush(Theme.Colors.Danger),
        },
        StatusText = server.Status switch
        {
            ServerStatusDto.ONLINE => "ONLINE",
            ServerStatusDto.PROVISIONING => "SETUP",
            ServerStatusDto.ERROR => "ERROR",
            _ => "OFFLINE",
        },
        StatusBrush = server.Status switch
        {
            ServerStatusDto.ONLINE => Theme.Colors.Brush(Theme.Colors.Success),
            ServerStatusDto.PROVISIONING => Theme.Colors.Brush(Theme.Colors.Warning),
            ServerStatusDto.ERROR => Theme.Colors.Brush(Theme.Colors.Danger),
            _ => Theme.Colors.Brush(Theme.Colors.TextSecondary),
        },
    };
}
