using System.Windows;

namespace SelnoNor.App.Ui.Auth;

public partial class AuthWindow : Window
{
    private readonly AuthViewModel _vm;

    public AuthWindow(AuthViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
        // App's Closed handler opens the main window once a session exists.
        _vm.LoggedIn += () => Dispatcher.Invoke(Close);
        Loaded += async (_, _) => await _vm.LoadAsync();
    }

    /// <summary>PasswordBox.Password is not bindable, so it is handed over here.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _vm.Password = PasswordInput.Password;
}
