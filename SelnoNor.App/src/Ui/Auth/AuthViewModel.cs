/*
 * View model for the sign-in form. SubmitAsync checks the input, sets Busy, calls the repository
 * for the current Mode, and on success raises LoggedIn. A failure is turned into Error text
 * instead of being thrown. LoadAsync should run after the view appears, so the last e-mail can
 * fill an empty field.
 */
using System.Windows.Input;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Data;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Auth;

/// <summary>Экран входа и регистрации; при успехе — событие LoggedIn, по которому окно закрывается.</summary>
public sealed class AuthViewModel : ObservableObject
{
    private readonly AuthRepository _auth;
    private AuthMode _mode = AuthMode.Login;
    private string _email = "";
    private string _password = "";
    private bool _busy;
    private string? _error;

    public AuthViewModel(AuthRepository auth)
    {
        _auth = auth;
        // AsyncRelayCommand raises CanExecuteChanged once the run has started and again when it
        // ends, so the button stays disabled while Busy is true.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !Busy);
        SwitchModeCommand = new RelayCommand(() => Mode = Mode == AuthMode.Login ? AuthMode.Register : AuthMode.Login);
    }

    public event Action? LoggedIn;

    public ICommand SubmitCommand { get; }
    public ICommand SwitchModeCommand { get; }

    public AuthMode Mode
    {
        get => _mode;
        set
        {
            // Title, SubmitText and SwitchText are derived from Mode and have no setters, so they
            // are announced here.
            if (SetProperty(ref _mode, value))
                NotifyChanged(nameof(Title), nameof(SubmitText), nameof(SwitchText));
        }
    }

    public string Title => Mode == AuthMode.Login ? "Вход" : "Регистрация";
    public string SubmitText => Mode == AuthMode.Login ? "Войти" : "Зарегистрироваться";
    public string SwitchText => Mode == AuthMode.Login ? "Нет аккаунта? Зарегистрироваться" : "Уже есть аккаунт? Войти";

    public string Email { get => _email; set => SetProperty(ref _email, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public bool Busy { get => _busy; set => SetProperty(ref _busy, value); }
    public string? Error { get => _error; set => SetProperty(ref _error, value); }

    /// <summary>Prefills the e-mail of the last sign-in.</summary>
    public async Task LoadAsync()
    {
        // Fills the field only while it is empty, so text the user typed before the load finished
        // is kept.
        if (Email.Length == 0) Email = await _auth.LastEmailAsync() ?? "";
    }

    public async Task SubmitAsync()
    {
        // Also guards against a second call that does not come through the command.
        if (Busy) return;
        // The e-mail must not be blank. The password is checked only for emptiness and is sent
        // untrimmed, while the e-mail is trimmed.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            Error = "Введите email и пароль";
            return;
        }
        Busy = true;
        Error = null;
        try
        {
            if (Mode == AuthMode.Login)
                await _auth.LoginAsync(Email.Trim(), Password);
            else
                await _auth.RegisterAsync(Email.Trim(), Password);
            // Raised only after the tokens are saved; a failed call never reaches this line.
            LoggedIn?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception is shown as text, so SubmitAsync itself does not throw.
            Error = ErrorParser.Message(ex);
        }
        finally
        {
            // Cleared in finally, so the form becomes usable again after both success and failure.
            Busy = false;
        }
    }
}
