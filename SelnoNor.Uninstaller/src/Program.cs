/*
 * Uninstalls the app for the current user by running a copy of itself from a temp folder, because
 * a running executable cannot delete its own folder. The first run reads the install folder from
 * the per-user uninstall registry entry, copies itself to a temp folder and starts the copy with
 * --run and that folder. The copy then stops the app processes, removes the shortcuts and the
 * registry entry, waits for the first run to exit, deletes the install folder and has cmd remove
 * the temp folder afterwards. If the copy cannot be made, the first run removes everything in
 * place.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace SelnoNor.Uninstaller;

internal static class Program
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelnoNor";
    private const string AppShortcut = "SelnoNor.lnk";

    [STAThread]
    private static void Main(string[] args)
    {
        var currentDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
        // A registry location wins; otherwise the executable's own folder is assumed to be the
        // install folder.
        var installDir = GetInstallDir() ?? currentDir;

        if (args.Contains("--run", StringComparer.OrdinalIgnoreCase))
        {
            // The temp copy removes the folder that the original found, passed after --run.
            RemoveAll(args.Length == 2 ? args[1] : installDir);
            return;
        }

        // The folder is named by process id, so each run gets its own copy.
        var temp = Path.Combine(Path.GetTempPath(), "DradaFen_" + Environment.ProcessId);
        Directory.CreateDirectory(temp);
        var copy = Path.Combine(temp, "DradaFen.exe");
        try
        {
            File.Copy(Environment.ProcessPath!, copy, true);
        }
        catch
        {
            // Fallback: removal runs from inside the install folder, so deleting that folder may
            // fail.
            RemoveAll(installDir);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = copy,
            ArgumentList = { "--run", installDir },
            UseShellExecute = true
        });
        // The copy polls for up to ten seconds for this process to leave the folder, which is
        // longer than this wait.
        Thread.Sleep(8000);
    }

    private static void RemoveAll(string installDir)
    {
        // Every failure is swallowed, so an exception in one step skips all later steps.
        try
        {
            // Kill(true) also ends each process's child processes.
            foreach (var process in Process.GetProcessesByName("SelnoNor"))
            {
                try { process.Kill(true); } catch { }
            }

            foreach (var process in Process.GetProcessesByName("wireguard-go"))
            {
                try { process.Kill(true); } catch { }
            }

            RemoveShortcuts();
            // Passing false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // Folder deletion fails while any DradaFen process still runs from it, so this wait
            // must come before DeleteDir.
            WaitForOriginalExit(installDir);
            DeleteDir(installDir);
            ScheduleSelfDelete();
        }
        catch { }
    }

    private static void WaitForOriginalExit(string installDir)
    {
        var dir = Path.GetFullPath(installDir);
        // Forty checks of 250 ms give about ten seconds, after which DeleteDir is tried anyway.
        for (var i = 0; i < 40; i++)
        {
            var used = false;
            try
            {
                foreach (var process in Process.GetProcessesByName("DradaFen"))
                {
                    try
                    {
                        // A process whose module path cannot be read is skipped by the inner
                        // catch.
                        if (Path.GetFullPath(process.MainModule?.FileName ?? "")
                            .StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        {
                            used = true;
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            if (!used)
                return;
            Thread.Sleep(250);
        }
    }

    private static void RemoveShortcuts()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        foreach (var folder in new[] { desktop, programs })
        {
            var path = Path.Combine(folder, AppShortcut);
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
    }

    private static void DeleteDir(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return;

        // Up to ten attempts 500 ms apart; after the last failure the folder is left in place.
        for (var i = 0; i < 10; i++)
        {
            try
            {
                Directory.Delete(dir, true);
                return;
            }
            catch
            {
                Thread.Sleep(500);
            }
        }
    }

    private static void ScheduleSelfDelete()
    {
        try
        {
            var currentDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
            // Only a copy running under the temp path deletes its folder, so the in-place fallback
            // never deletes itself.
            if (!currentDir.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c ping -n 2 127.0.0.1 >nul & rd /s /q \"" + currentDir + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch { }
    }

    private static string? GetInstallDir()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var value = key?.GetValue("InstallLocation") as string;
            // A blank value is treated the same as a missing one.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}
