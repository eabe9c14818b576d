/*
 * Talks to a running wireguard-go interface over its named pipe, opening one short connection per
 * request. SetAsync converts .conf text into a UAPI set request and GetAsync sends a get request;
 * both go through RoundTripAsync, which writes the request, reads the reply until it ends in a
 * newline and applies a deadline linked to the caller's token. An expired deadline becomes
 * VpnEngineUnavailable, while a cancellation from the caller propagates unchanged. CanConnect is a
 * synchronous probe of the same pipe.
 */
using System.IO.Pipes;
using System.Text;

namespace SelnoNor.App.Core.Vpn;

/// <summary>
/// Клиент протокола IPC-управления wireguard-go по именованному каналу: Windows-аналог `wg show/set`.
/// Запрос — набор строк `ключ=значение`, оканчивающийся пустой строкой. Ключи передаются в HEX
/// (`private_key=`, `public_key=`).
/// </summary>
internal sealed class WgUapiClient : IDisposable
{
    /// <summary>
    /// Used when SetAsync or GetAsync receive no timeout.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly string _pipePath;

    public WgUapiClient(string interfaceName)
    {
        // Interface selnonor gives the pipe ProtectedPrefix\Administrators\WireGuard\selnonor.
        _pipePath = @"ProtectedPrefix\Administrators\WireGuard\" + interfaceName;
    }

    /// <summary>
    /// Nothing to release: each request opens and disposes its own pipe.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>Проверяет, отвечает ли интерфейс на UAPI (готов ли туннель к `set=1`).</summary>
    public bool CanConnect(int timeoutMs = 1000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipePath, PipeDirection.InOut);
            // Succeeds as soon as the pipe accepts a connection; nothing is sent and the pipe is
            // closed right away.
            pipe.Connect(timeoutMs);
            return true;
        }
        catch
        {
            // Any failure, including the timeout, reads as not ready.
            return false;
        }
    }

    public Task<string> SetAsync(string configText, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        var request = BuildSetRequest(configText);
        return RoundTripAsync(request, ct, timeout ?? DefaultTimeout);
    }

    public Task<string> GetAsync(CancellationToken ct = default, TimeSpan? timeout = null)
    {
        // The empty line after get=1 ends the request.
        const string request = "get=1\n\n";
        return RoundTripAsync(request, ct, timeout ?? DefaultTimeout);
    }

    private async Task<string> RoundTripAsync(string request, CancellationToken ct, TimeSpan timeout)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Deadline and caller token cancel the same linked token; the catch below tells them apart
        // by checking the caller's token.
        timeoutCts.CancelAfter(timeout);
        var local = timeoutCts.Token;

        var sb = new StringBuilder();
        var buffer = new byte[16 * 1024];
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipePath, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Cancelled by the deadline if no server end accepts the connection in time.
            await pipe.ConnectAsync(local);

            var requestBytes = Encoding.UTF8.GetBytes(request);
            await pipe.WriteAsync(requestBytes, local);
            await pipe.FlushAsync(local);

            int read;
            do
            {
                // A zero read means the server closed the pipe, which also ends the loop.
                read = await pipe.ReadAsync(buffer, local);
                if (read > 0)
                {
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
            } while (read > 0 && !sb.ToString().EndsWith('\n'));
            // Читаем, пока прочитанное не закончится переводом строки.
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Сработал наш дедлайн, а не внешняя отмена → интерфейс молчит.
            throw new VpnEngineUnavailable("wireguard-go не отвечает на UAPI-запрос (интерфейс не готов). Проверьте права администратора и попробуйте снова.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Собирает UAPI-запрос установки из `.conf` в формате <see cref="WgConfigWriter"/>.
    /// base64-ключи переводятся в ожидаемый UAPI HEX; строки вне понятного набора ключей пропускаются.
    /// </summary>
    private static string BuildSetRequest(string configText)
    {
        var sb = new StringBuilder();
        sb.Append("set=1\n");

        // Lines before the first section header fall under the empty section and are skipped.
        var section = "";
        foreach (var raw in configText.Split('\n'))
        {
            // Trim also strips a trailing carriage return, so CRLF text parses like LF text.
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                continue;
            }
            if (line.Length == 0 || line.StartsWith('#')) continue;

            // The first '=' splits key from value, so a base64 key ending in '=' keeps its padding
            // in the value.
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();

            // Only the listed keys are translated; Address, DNS and MTU lines from WgConfigWriter
            // match no case and are dropped.
            switch (section)
            {
                case "Interface":
                    switch (key)
                    {
                        case "PrivateKey":
                            sb.Append("private_key=").Append(KeyToHex(value)).Append('\n');
                            break;
                        case "ListenPort":
                            sb.Append("listen_port=").Append(value).Append('\n');
                            break;
                    }
                    break;
                case "Peer":
                    switch (key)
                    {
                        case "PublicKey":
                            sb.Append("public_key=").Append(KeyToHex(value)).Append('\n');
                            break;
                        case "Endpoint":
                            sb.Append("endpoint=").Append(value).Append('\n');
                            break;
                        case "PersistentKeepalive":
                            sb.Append("persistent_keepalive_interval=").Append(value).Append('\n');
                            break;
                        case "AllowedIPs":
                            foreach (var ip in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            {
                                sb.Append("allowed_ip=").Append(ip.Trim()).Append('\n');
                            }
                            break;
                    }
                    break;
            }
        }

        sb.Append('\n'); // пустая строка-терминатор запроса
        return sb.ToString();
    }

    private static string KeyToHex(string value)
    {
        try
        {
            // A 32-byte key in base64 becomes 64 lowercase hex characters.
            return Convert.ToHexString(Convert.FromBase64String(value.Trim())).ToLowerInvariant();
        }
        catch
        {
            // Text that is not valid base64 is passed through trimmed.
            return value.Trim();
        }
    }
}
