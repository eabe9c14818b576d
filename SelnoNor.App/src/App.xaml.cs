using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Ui.Auth;
using SelnoNor.App.Ui.Main;

namespace SelnoNor.App;

/// <summary>
/// Точка входа SelnoNor (WPF). Старт → AuthRepository.EnsureSessionAsync: если сессия жива — главное окно, иначе окно входа/регистрации.
/// Системное событие сессии возвращает пользователя на экран входа.
/// Системный трей: закрытие окна сворачивает программу в трей вместо выхода;
/// двойной клик по иконке открывает главное окно; полное завершение — через «Выйти» в меню трея.
/// </summary>
public partial class App : Application
{
    private MainWindow? _mainWindow;
    private AuthWindow? _authWindow;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private bool _isQuitting;

    public AppContainer Container { get; private set; } = null!;

    /// <summary>
    /// Startup only wires handlers and fires StartupAsync without awaiting it, so the first window
    /// appears after the session check completes on the dispatcher.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        Container = new AppContainer();

        // Системные события сессии (истечение/разлогин) → закрыть окно и вернуться на экран входа.
        Container.ApiClient.SessionEventRaised += OnSessionEvent;

        Trace("OnStartup: проверка сессии");
        // The discarded task is safe to drop because StartupAsync catches every exception itself
        // and falls back to the sign-in window.
        _ = StartupAsync();
    }

    /// <summary>Старт: есть валидная сессия — сразу главное окно, иначе — экран входа/регистрации.</summary>
    private async Task StartupAsync()
    {
        try
        {
            var loggedIn = await Container.AuthRepository.EnsureSessionAsync();
            if (loggedIn)
                OpenMainWindow();
            else
                OpenAuthWindow();
        }
        catch (Exception ex)
        {
            Trace($"StartupAsync: ИСКЛЮЧЕНИЕ {ex}");
            WriteCrashLog(ex);
            // На старте любая проблема (нет сети, сбой проверки) — просто показываем экран входа,
            // приложение не закрывается само.
            OpenAuthWindow();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Разорвать VPN перед выходом. Shutdown закрывает окна до OnExit, и к этому моменту
        // _mainWindow уже сброшен, поэтому туннель рвёт сам контроллер, вне потока UI.
        _isQuitting = true; // чтобы OnMainWindowClosing не перехватил Closing при завершении
        DisposeTrayIcon();
        RunSync(Task.Run(Container.VpnController.TeardownAsync));
        // Unsubscribe before disposing the container so a late session event cannot reopen the
        // sign-in window during exit.
        Container.ApiClient.SessionEventRaised -= OnSessionEvent;
        Container.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Любое системное событие сессии → скрыть главное окно и открыть экран входа.
    /// </summary>
    private void OnSessionEvent(SessionEvent sessionEvent)
    {
        Trace($"SessionEvent: {sessionEvent}");
        // The session event may be raised off the UI thread, so window work is marshalled to the
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            HideMainWindow();
            OpenAuthWindow();
        });
    }

    /// <summary>Всегда пишет короткую диагностическую строку в %LOCALAPPDATA%\SelnoNor\trace.log.</summary>
    internal static void Trace(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoNor");
            Directory.CreateDirectory(dir);
            // Appends one timestamped line per call; the file is never truncated here, so it grows
            // for the life of the install.
            File.AppendAllText(Path.Combine(dir, "trace.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // Трассировка — служебная; ошибка записи trace не должна ронять приложение.
        }
    }

    private void OpenAuthWindow()
    {
        Trace("OpenAuthWindow");
        // Only one sign-in window exists at a time; a repeated request just brings the existing
        // one forward.
        if (_authWindow is not null)
        {
            _authWindow.Activate();
            return;
        }

        _authWindow = new AuthWindow(new Ui.Auth.AuthViewModel(Container.AuthRepository));
        // The sign-in window's Closed handler decides the next step: if a session now exists the
        // main window is shown, otherwise the app exits, so closing the sign-in window without
        // logging in ends the program.
        _authWindow.Closed += async (_, _) =>
        {
            // Cleared first so a later OpenAuthWindow call creates a fresh window instead of
            // activating a closed one.
            _authWindow = null;
            Trace("AuthWindow.Closed: начало");
            try
            {
                var loggedIn = await Container.AuthRepository.IsLoggedInAsync();
                Trace("AuthWindow.Closed: IsLoggedInAsync=" + loggedIn);
                if (!loggedIn)
                {
                    Trace("AuthWindow.Closed: не залогинен → Shutdown");
                    Shutdown();
                    return;
                }
                ShowMainWindow();
                Trace("AuthWindow.Closed: ShowMainWindow завершён");
            }
            catch (Exception ex)
            {
                Trace("AuthWindow.Closed: ИСКЛЮЧЕНИЕ " + ex);
                WriteCrashLog(ex);
                MessageBox.Show(ex.Message + (ex.InnerException is not null ? "\n\n" + ex.InnerException.Message : ""),
                    "SelnoNor — ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        };
        _authWindow.Show();
    }

    private void OpenMainWindow()
    {
        Trace("OpenMainWindow");
        if (_mainWindow is not null)
        {
            ShowMainWindow();
            return;
        }

        _mainWindow = new MainWindow(Container);
        _mainWindow.Closing += OnMainWindowClosing;
        _mainWindow.LoggedOut += OnLoggedOut;
        // This runs only on a real close, because ordinary closes are cancelled in
        // OnMainWindowClosing; the app shuts down when no other window is left.
        _mainWindow.Closed += (_, _) =>
        {
            _mainWindow = null;
            Trace($"MainWindow.Closed; окно счёт={Application.Current.Windows.Count}");
            if (Application.Current.Windows.Count == 0)
                Shutdown();
        };
        _mainWindow.Show();
        Trace("OpenMainWindow: показано");
    }

    /// <summary>Показать (или поднять с трея) главное окно и освежить настройки/профили из API.</summary>
    private void ShowMainWindow()
    {
        Trace("ShowMainWindow");
        if (_mainWindow is null)
        {
            OpenMainWindow();
            return;
        }
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        Trace("ShowMainWindow: показано");
        // Fire-and-forget refresh every time the window is shown, including when it is restored
        // from the tray.
        _ = _mainWindow.LoadAllAsync();
    }

    private void HideMainWindow()
    {
        Trace("HideMainWindow");
        _mainWindow?.Hide();
    }

    private void OnLoggedOut()
    {
        Trace("OnLoggedOut");
        HideMainWindow();
        OpenAuthWindow();
    }

    /// <summary>
    /// Unless quitting, a close is cancelled and turned into hide-to-tray, so the window instance
    /// and VPN state survive.
    /// </summary>
    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        Trace($"MainWindow.Closing (cancel={_isQuitting})");
        if (_isQuitting)
            return; // реальный выход — окно закрывается штатно
        e.Cancel = true;
        ((Window)sender!).Hide();
        ShowTrayIcon();
    }

    // -- Системный трей --

    private void ShowTrayIcon()
    {
        // Idempotent: repeated hides reuse the one tray icon rather than stacking icons.
        if (_trayIcon is not null) return;

        var icon = LoadAppIcon();
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon,
            Text = "SelnoNor",
            Visible = true,
        };
        // Двойной клик по иконке — открыть главное окно.
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть SelnoNor", null, (_, _) => ShowMainWindow());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Выйти", null, (_, _) => Quit());
        _trayIcon.ContextMenuStrip = menu;
    }

    private void DisposeTrayIcon()
    {
        if (_trayIcon is null) return;
        // Hidden before Dispose so the icon is removed from the notification area immediately.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    /// <summary>Полное завершение по «Выйти» в меню трея.</summary>
    private void Quit()
    {
        _isQuitting = true;
        DisposeTrayIcon();
        Shutdown();
        // OnExit разорвёт VPN.
    }

    private static System.Drawing.Icon LoadAppIcon()
    {
        try
        {
            // pack-URI ресурса бинарника.
            using var stream = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/assets/app-icon.png"))?.Stream;
            if (stream is not null)
            {
                using var bitmap = new System.Drawing.Bitmap(stream);
                // GetHicon creates a native icon handle that Icon.FromHandle does not take
                // ownership of.
                return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
            }
        }
        catch
        {
            // ignore — падаем на системную иконку
        }
        return System.Drawing.SystemIcons.Application;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog(e.Exception);
        MessageBox.Show(e.Exception.Message, "SelnoNor — ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marks the exception handled so the app keeps running after showing the message.
        e.Handled = true;
    }

    private static void WriteCrashLog(Exception e)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoNor");
            Directory.CreateDirectory(dir);
            // Overwrites the file, so only the most recent crash is kept.
            File.WriteAllText(Path.Combine(dir, "crash.log"), $"{DateTime.Now}{Environment.NewLine}{e}");
        }
        catch
        {
            // Журнал — служебный; ошибка записи журнала не должна ронять приложение.
        }
    }

    /// <summary>
    /// Синхронное ожидание Task из обработчика завершения приложения.
    /// </summary>
    internal static T RunSync<T>(Task<T> task)
    {
        task.Wait();
        return task.Result;
    }

    /// <summary>
    /// Blocks the calling thread; used from OnExit, where awaiting is not possible.
    /// </summary>
    internal static void RunSync(Task task) => task.GetAwaiter().GetResult();
}
