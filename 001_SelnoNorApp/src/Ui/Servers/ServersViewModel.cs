using System.Windows.Media;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Servers;

public sealed class CountryHeaderVm
{
    public string FlagEmoji { get; init; } = "";
    public string Country { get; init; } = "";
}

public sealed class ServerRowVm : ObservableObject
{
    public VpnServerDto Server { get; init; } = null!;

    public string Name => Server.Name;
    public string StatusText { get; init; } = "";
    public string Subtitle => $"{Server.City} · {Server.Ipv4}";

    private string? _pingText;
    public string? PingText { get => _pingText; set => SetProperty(ref _pingText, value); }

    private Brush _pingBrush = Theme.Colors.Brush(Theme.Colors.TextSecondary);
    public Brush PingBrush { get => _pingBrush; set => SetProperty(ref _pingBrush, value); }

    private bool _measuring;
    public bool Measuring
    {
        get => _measuring;
        // Starting a measurement clears the old ping text so a stale value is not shown.
        set { if (SetProperty(ref _measuring, value) && value) PingText = null; }
    }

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
