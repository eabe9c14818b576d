using System.IO;
using System.Text.RegularExpressions;

namespace SelnoNor.App.Core.Apps;

/// <summary>Установленное приложение, которое можно добавить в маршрутизацию по приложениям.</summary>
public sealed record InstalledApp(string PackageName, string AppName, string? ExecutablePath = null);

/// <summary>
/// Перечень запускаемых установленных приложений Windows из ярлыков меню «Пуск».
/// Идентификатором записи служит полный путь исполняемого файла; если его не удалось
/// определить — путь к .lnk.
/// </summary>
public sealed class InstalledAppsProvider
{
    /// <summary>
    /// Walking the shortcut folders and resolving COM objects is slow, so the work runs off the
    /// calling thread.
    /// </summary>
    public Task<List<InstalledApp>> GetLaunchableAppsAsync() => Task.Run(GetLaunchableAppsSync);

    private static List<InstalledApp> GetLaunchableAppsSync()
    {
        List<InstalledApp> apps = [];
        foreach (var dir in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                 })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var lnk in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories))
            {
                var app = ResolveShortcut(lnk);
                if (app is not null) apps.Add(app);
            }
        }

        // Shortcuts that point to the same executable collapse into one entry, compared without
        // case. The first one found is kept, and the per-user folder is scanned before the common
        // one.
        return apps
            .Where(a => !string.IsNullOrWhiteSpace(a.AppName))
            .DistinctBy(a => a.PackageName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.AppName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Skips uninstallers and installers, and entries whose names end in .url or .txt, so they are
    /// not offered for routing.
    /// </summary>
    private static readonly Regex BadNames = new(
        @"\b(uninstall|setup|install)\b|\.url$|\.txt$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Разрешение .lnk через WScript.Shell COM-объект (без COM-interop заголовков на C#).
    /// Невозможность — fallback: запись только по имени файла.
    /// </summary>
    private static InstalledApp? ResolveShortcut(string lnkPath)
    {
        var displayName = Path.GetFileNameWithoutExtension(lnkPath);
        if (BadNames.IsMatch(displayName)) return null;
        string? targetPath = null;
        try
        {
            // Late-bound COM through dynamic, so no interop assembly is needed. If the ProgID is
            // missing, the entry falls back to the shortcut path.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is not null)
            {
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic shortcut = shell.CreateShortcut(lnkPath);
                targetPath = shortcut.TargetPath as string;
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
        catch
        {
            // COM недоступен на некоторых конфигурациях — не критично.
        }

        // Without a resolved target, the .lnk path serves as the identifier and ExecutablePath
        // stays null.
        var packageRef = string.IsNullOrWhiteSpace(targetPath) ? lnkPath : targetPath;
        var name = !string.IsNullOrWhiteSpace(targetPath)
            ? (Path.GetFileNameWithoutExtension(targetPath) ?? displayName)
            : displayName;
        return new InstalledApp(packageRef, name, string.IsNullOrWhiteSpace(targetPath) ? null : targetPath);
    }
}
