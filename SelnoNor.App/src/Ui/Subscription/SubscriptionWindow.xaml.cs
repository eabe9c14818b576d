/*
 * Binds the subscription view model, loads the status and plans once the window has loaded, writes
 * the model's messages to MessageText through the dispatcher, and opens two support pages in the
 * default browser.
 */
using System.Diagnostics;
using System.Windows;

namespace SelnoNor.App.Ui.Subscription;

public partial class SubscriptionWindow : Window
{
    private readonly SubscriptionViewModel _vm;

    public SubscriptionWindow(SubscriptionViewModel vm)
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

    private void OpenMax_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute makes the shell open the address with its registered handler instead of
        // trying to run it as an executable.
        Process.Start(new ProcessStartInfo("https://max.ru/u/support_example")
        {
            UseShellExecute = true,
        });
    }

    private void OpenTelegram_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://t.me/support_example")
        {
            UseShellExecute = true,
        });
    }
}
