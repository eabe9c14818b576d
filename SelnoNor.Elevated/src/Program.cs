using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using SelnoNor.App.Core.Vpn;

namespace SelnoNor.Elevated;

/// <summary>
/// Вспомогательный процесс с правами администратора: SelnoNorElevated.exe serve &lt;pid&gt;.
/// Выполняет запросы ElevatedRunner по каналу SelnoNorElevated.&lt;pid&gt;: одна строка запроса и
/// одна строка ответа на соединение, поля через пробел, каждое поле — Base64 от UTF-8.
/// </summary>
internal static class Program
{
    /// <summary>The split-tunnel filters live as long as the helper; each split request replaces them.</summary>
    private static readonly WfpSplitTunnel SplitTunnel = new();

    private static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "serve" || !int.TryParse(args[1], out var parentPid))
            return 1;

        Process parent;
        try
        {
            parent = Process.GetProcessById(parentPid);
        }
        catch
        {
            return 1;
        }

        // Serves until the parent process exits.
        Task.WhenAny(parent.WaitForExitAsync(), ServeAsync("SelnoNorElevated." + parentPid))
            .GetAwaiter().GetResult();
        SplitTunnel.Clear();
        return 0;
    }

    private static async Task ServeAsync(string pipeName)
    {
        var next = CreatePipe(pipeName, first: true);
        while (true)
        {
            await using var pipe = next;
            await pipe.WaitForConnectionAsync();
            // The next instance listens before this one closes, so a client that connects in
            // between waits for it instead of being reset.
            next = CreatePipe(pipeName, first: false);
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var reply = await HandleAsync(await reader.ReadLineAsync() ?? "");
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                await pipe.FlushAsync();
            }
            catch
            {
                // The client went away mid-request; the next connection is served as usual.
            }
        }
    }

    private static NamedPipeServerStream CreatePipe(string pipeName, bool first)
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // The app runs unelevated as the same user; the default pipe DACL would give it read access only.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        // One helper serves the pipe: a second one started for the same app fails on its first instance and exits.
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None), 0, 0, security);
    }

    private static async Task<string> HandleAsync(string request)
    {
        var parts = request.Split(' ');
        try
        {
            return parts[0] switch
            {
                "ping" => "pong",
                "exec" when parts.Length == 4 => await ExecAsync(Unb64(parts[1]), Unb64(parts[2]), Unb64(parts[3])),
                "start" when parts.Length == 5 => Start(Unb64(parts[1]), Unb64(parts[2]), Unb64(parts[3]), Unb64(parts[4])),
                "kill" when parts.Length == 2 => Kill(Unb64(parts[1])),
                "uapi-set" when parts.Length == 3 => "ok " + B64(await new WgUapiClient(Unb64(parts[1])).SetAsync(Unb64(parts[2]))),
                "uapi-get" when parts.Length == 2 => "ok " + B64(await new WgUapiClient(Unb64(parts[1])).GetAsync()),
                "uapi-check" when parts.Length == 3 => "ok " + B64(new WgUapiClient(Unb64(parts[1])).CanConnect(int.Parse(Unb64(parts[2]))).ToString()),
                "split" => ApplySplitTunnel(parts[1..].Select(Unb64).ToList()),
                _ => "err 0 " + B64("Неизвестная команда: " + parts[0]),
            };
        }
        catch (Exception ex)
        {
            // Each runner method parses its own reply shape; exec's has four fields.
            return parts[0] == "exec" ? $"err -1 {B64("")} {B64(ex.Message)}" : "err 0 " + B64(ex.Message);
        }
    }

    /// <summary>Runs exe to its end; a failed start is reported as exit code -1 with the error as stderr.</summary>
    private static async Task<string> ExecAsync(string exe, string args, string stdin)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process process;
        try
        {
            process = Process.Start(psi)!;
        }
        catch (Exception ex)
        {
            return $"err -1 {B64("")} {B64(ex.Message)}";
        }
        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (stdin.Length > 0)
                await process.StandardInput.WriteAsync(stdin);
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            return $"ok {process.ExitCode} {B64(await stdout)} {B64(await stderr)}";
        }
    }

    /// <summary>Starts exe without waiting for it; its output is appended to the log file when one is given.</summary>
    private static string Start(string exe, string args, string cwd, string logFile)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = logFile.Length > 0,
            RedirectStandardError = logFile.Length > 0,
        };
        if (cwd.Length > 0) psi.WorkingDirectory = cwd;

        var process = new Process { StartInfo = psi };
        if (logFile.Length > 0)
        {
            var log = TextWriter.Synchronized(new StreamWriter(
                new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true });
            process.OutputDataReceived += (_, e) => { if (e.Data is not null) log.WriteLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) log.WriteLine(e.Data); };
        }
        process.Start();
        if (logFile.Length > 0)
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        return $"ok {process.Id} ";
    }

    private static string Kill(string image)
    {
        var name = image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? image[..^4] : image;
        foreach (var process in Process.GetProcessesByName(name))
        {
            try { process.Kill(true); } catch { }
        }
        return "ok";
    }

    private static string ApplySplitTunnel(IReadOnlyList<string> apps)
    {
        SplitTunnel.Apply(apps);
        return "ok ";
    }

    private static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static string Unb64(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
