/*
 * Returns a stable identifier for this machine, trying the registry MachineGuid first and falling
 * back to a generated value kept in a file.
 */
using System.IO;
using Microsoft.Win32;

namespace SelnoNor.App.Core.Util
{
    // Device id: the Windows MachineGuid, else a random id persisted in the user's AppData.
    public static class DeviceId
    {
        public static string Get()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var guid = key?.GetValue("MachineGuid")?.ToString();
                // Registry errors, such as a denied read, are swallowed so that the file fallback
                // runs.
                if (!string.IsNullOrWhiteSpace(guid)) return guid!;
            }
            catch { }

            // Unlike the registry lookup, file errors here are not caught and reach the caller.
            var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelnoNor", "device_id");
            if (File.Exists(fallbackPath))
            {
                var existing = File.ReadAllText(fallbackPath).Trim();
                if (!string.IsNullOrWhiteSpace(existing)) return existing;
            }
            // The N format gives 32 hex digits without hyphens. Later calls that also find no
            // MachineGuid read this same value back from the file.
            var generated = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(fallbackPath)!);
            File.WriteAllText(fallbackPath, generated);
            return generated;
        }
    }
}
