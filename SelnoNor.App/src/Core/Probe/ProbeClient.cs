/*
 * Measures a server's reachability and throughput over plain HTTP on a given probe port.
 * ProbeAsync first times the /ping endpoint and then, only when asked and only when some ping
 * succeeded, times a full download from /speed. Both measurements share one HttpClient with a
 * 45-second timeout per request. Both turn network failures into null instead of exceptions, while
 * a cancelled token still propagates to the caller.
 */
using System.Net.Http;

namespace SelnoNor.App.Core.Probe
{
    public sealed class ProbeResult
    {
        public long? PingMs { get; init; }
        public double? DownloadMbps { get; init; }
    }

    public sealed class ProbeClient
    {
        private readonly HttpClient _http;

        public ProbeClient()
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        }

        public async Task<ProbeResult> ProbeAsync(string ip, int probePort, bool measureSpeed = false, CancellationToken ct = default)
        {
            var ping = await MeasurePingAsync(ip, probePort, ct);
            // A null ping means all three attempts failed, so the download is skipped and
            // DownloadMbps stays null.
            var speed = measureSpeed && ping != null ? await MeasureSpeedAsync(ip, probePort, ct) : null;
            return new ProbeResult { PingMs = ping, DownloadMbps = speed };
        }

        public async Task<long?> MeasurePingAsync(string ip, int probePort, CancellationToken ct = default)
        {
            long? best = null;
            // Keeps the fastest of three round trips. Failed or non-success attempts are ignored,
            // so best stays null only when none of the three succeed.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var start = Environment.TickCount64;
                try
                {
                    // Elapsed time covers the whole GetAsync, including connection setup and
                    // reading the buffered response body.
                    using var resp = await _http.GetAsync($"http://{ip}:{probePort}/ping", ct);
                    if (resp.IsSuccessStatusCode)
                    {
                        var elapsed = Environment.TickCount64 - start;
                        if (best == null || elapsed < best) best = elapsed;
                    }
                }
                catch when (!ct.IsCancellationRequested)
                {
                }
            }
            return best;
        }

        public async Task<double?> MeasureSpeedAsync(string ip, int probePort, CancellationToken ct = default)
        {
            try
            {
                // The clock starts before the request is sent, so connection and header time count
                // against the measured throughput.
                var start = Environment.TickCount64;
                long total = 0;
                using var resp = await _http.GetAsync($"http://{ip}:{probePort}/speed", ct);
                if (!resp.IsSuccessStatusCode) return null;
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                    total += read;
                var seconds = (Environment.TickCount64 - start) / 1000.0;
                // Guards a zero-length interval, which would otherwise divide by zero.
                if (seconds <= 0) return null;
                // Converts bytes to megabits with a binary divisor. For example, 10,485,760 bytes
                // in 8 seconds gives 83,886,080 bits, divided by 1,048,576 is 80, divided by 8 is
                // 10 Mbps.
                return total * 8.0 / 1_048_576.0 / seconds;
            }
            catch when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }
    }
}
