/*
 * Binds the split-tunnel view model as data context, loads the apps once the window has loaded,
 * and shows the model's messages in MessageText.
 */
using System.Windows;

namespace SelnoNor.App.Ui.Split;

public partial class SplitWindow : Window
{
    private readonly SplitTunnelViewModel _vm;

    public SplitWindow(SplitTunnelViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
        _vm.MessageRaised += OnMessageRaised;
        Loaded += async (_, _) => await _vm.LoadAsync();
    }

    private void OnMessageRaised(string message)
    {
        Dispatcher.Invoke(() => MessageText.Text = message);
    }
}
