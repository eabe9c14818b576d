/*
 * Creates a WireGuard key pair by running wg.exe twice. genkey prints a private key, then pubkey
 * reads that key from standard input and prints the matching public key. Each run goes through
 * RunAsync, which captures the output and turns a start failure or a non-zero exit into
 * VpnEngineUnavailable. A missing wg.exe raises the same exception before anything runs.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace SelnoNor.App.Core.Vpn
{
    // Generates a WireGuard key pair with the WireGuard tools (`wg genkey | pubkey`).
    public sealed record WireGuardKeys(string PrivateKey, string PublicKey)
    {
        public static async Task<WireGuardKeys> GenerateAsync(CancellationToken ct = default)
        {
            var wg = WgToolLocator.FindWg();
            if (wg == null)
                throw new VpnEngineUnavailable("WireGuard не установлен. Установите официальный WireGuard-клиент для Windows (или положите wg.exe/wireguard-go рядом с приложением).");

            // Output is trimmed so the trailing newline is not part of the key passed to pubkey
            // and returned to the caller.
            var privateKey = (await RunAsync(wg, "genkey", ct)).Trim();
            var publicKey = (await RunAsync(wg, "pubkey", privateKey, ct)).Trim();
            // Empty output after trimming counts as failure even when wg exited with code zero.
            if (privateKey.Length == 0 || publicKey.Length == 0)
                throw new VpnEngineUnavailable("Не удалось сгенерировать ключи WireGuard.");
            return new WireGuardKeys(privateKey, publicKey);
        }

        private static Task<string> RunAsync(string exe, string args, CancellationToken ct)
            => RunAsync(exe, args, null, ct);

        private static async Task<string> RunAsync(string exe, string args, string? stdin, CancellationToken ct)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin != null,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi) ?? throw new VpnEngineUnavailable($"Не удалось запустить {exe}");
            if (stdin != null)
            {
                await process.StandardInput.WriteAsync(stdin.AsMemory(), ct);
                // Closing stdin signals the end of input. pubkey reads until then, so without this
                // the process would not finish.
                process.StandardInput.Close();
            }
            // Both streams are read to the end before waiting for exit. On a non-zero exit, the
            // stderr text becomes part of the exception message.
            var stdout = await process.StandardOutput.ReadToEndAsync(ct);
            var stderr = await process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
                throw new VpnEngineUnavailable($"wg завершился с ошибкой: {stderr.Trim()}");
            return stdout;
        }
    }
}
