using System.Threading.Tasks;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Update;
using SelnoNor.App.Infrastructure;

namespace SelnoNor.App.Ui.Update;

/// <summary>
/// ViewModel окна обновления: версия, заметки о релизе,
/// кнопка «Обновить сейчас»; при обновлении — загрузка установщика и его запуск.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    public string VersionTitle { get; }
    public string Notes { get; }
    public string? DownloadUrl => _release.DownloadUrl;

    public bool CanDownload
    {
        get => _canDownload;
        private set => SetProperty(ref _canDownload, value);
    }

    public string ActionText
    {
        get => _actionText;
        private set => SetProperty(ref _actionText, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Установщик запущен — приложению пора закрыться.</summary>
    public event Action? UpdateReady;

    /// <summary>Пользователь скрыл окно обновления (можно обновиться потом).</summary>
    public event Action? Dismissed;

    /// <summary>Версия релиза, от обновления на которую пользователь отказался.</summary>
    public string DismissedVersion => _release.Version;

    /// <summary>Пользователь скрыл окно обновления (можно обновиться потом).</summary>
    public void Dismiss() => Dismissed?.Invoke();

    public UpdateViewModel(LatestWindowsReleaseDto release, UpdateChecker checker)
    {
        _release = release;
        _checker = checker;

        VersionTitle = "SelnoNor " + release.Version + (release.SizeBytes > 0 ? " · " + FormatMb(release.SizeBytes) : "");
        Notes = string.IsNullOrWhiteSpace(release.Notes)
            ? "Вышла новая версия SelnoNor. Рекомендуем обновиться — так вы получите последние исправления и улучшения."
            : release.Notes;
    }

    /// <summary>
    /// Кнопка «Обновить сейчас»: скачать установщик и запустить его,
    /// затем сообщить событием UpdateReady; при ошибке — разрешить повтор.
    /// </summary>
    public async Task DownloadAndRunAsync()
    {
        // CanDownload doubles as a reentrancy guard, so repeated clicks during a download do
        // nothing.
        if (!CanDownload) return;

        CanDownload = false;
        ActionText = "Скачивание…";
        Status = "Загружаем установщик…";
        try
        {
            var installerPath = await _checker.DownloadAsync(_release);
            Status = "Запускаем установщик…";
            UpdateChecker.LaunchInstaller(installerPath);
            // CanDownload stays false after success, so the installer cannot be started a second
            // time from this dialog.
            UpdateReady?.Invoke();
        }
        catch (Exception ex)
        {
            Status = "Не удалось скачать: " + ErrorParser.Message(ex);
            ActionText = "Повторить";
            // Only a failure re-enables the button, and the retry downloads again from scratch.
            CanDownload = true;
        }
    }

    private readonly LatestWindowsReleaseDto _release;
    private readonly UpdateChecker _checker;

    private bool _canDownload = true;
    private string _actionText = "Обновить сейчас";
    private string _status = "";

    private static string FormatMb(long sizeBytes)
    {
        if (sizeBytes <= 0) return "";
        var mb = sizeBytes / 1024.0 / 1024.0;
        // At 1024 MB and above the size switches to GB, e.g. 1610612736 bytes gives "1.5 ГБ"; MB
        // are rounded with no decimals.
        return mb >= 1024 ? (mb / 1024.0).ToString("F1") + " ГБ" : mb.ToString("F0") + " МБ";
    }
}
