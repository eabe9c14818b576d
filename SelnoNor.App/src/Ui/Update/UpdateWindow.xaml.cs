/*
 * Download runs the view model's download-and-run step. Later dismisses the update and closes the
 * window. The manual option opens DownloadUrl through the shell and then closes. The view model's
 * UpdateReady is re-raised as this window's own UpdateReady event for its owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelnoNor.App.Ui.Update;

public partial class UpdateWindow : Window
{
    private readonly UpdateViewModel _vm;

    public UpdateWindow(UpdateViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
        _vm.UpdateReady += () => OnUpdateReady();
    }

    public event Action? UpdateReady;

    private void OnUpdateReady()
    {
        UpdateReady?.Invoke();
    }

    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        await _vm.DownloadAndRunAsync();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        _vm.Dismiss();
        Close();
    }

    private void OnManualClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_vm.DownloadUrl))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_vm.DownloadUrl)
                {
                    UseShellExecute = true,
                });
            }
        }
        catch { }
        // The window closes even when the address is blank or starting it threw, because the empty
        // catch swallows every failure.
        Close();
    }
}
