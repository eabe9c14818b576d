/*
 * Code-behind for a server list whose refresh handler reloads through the ServersViewModel set as
 * data context, and does nothing when the data context is anything else.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelnoNor.App.Ui.Servers;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }

    private ServersViewModel? Vm => DataContext as ServersViewModel;

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (Vm != null) await Vm.LoadAsync();
    }
}
