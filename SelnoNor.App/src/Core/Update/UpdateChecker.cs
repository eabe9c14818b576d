/*
 * Decides whether a newer published Windows release exists, downloads its installer to a fixed
 * temp path and starts it. CheckAsync compares the release version with this assembly's version
 * through VersionUtil.IsNewer. DownloadAsync takes a release, typically one that CheckAsync
 * returned. LaunchInstaller takes the path that DownloadAsync produced.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using SelnoNor.App.Core.Network;

namespace SelnoNor.App.Core.Update
{
    public sealed class UpdateChecker
    {
        private readonly ApiService _api;
        private readonly HttpClient _downloadHttp = new() { Timeout = TimeSpan.FromMinutes(30) };

        public UpdateChecker(ApiService api) => _api = api;

        public static string CurrentVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// Returns null when there is no release, when the release is unpublished or not newer than
        /// the running build, and on any exception from the API call.
        /// </summary>
        public async Task<LatestWindowsReleaseDto?> CheckAsync()
        {
            try
            {
                var release = await _api.LatestWindowsUpdateAsync();
                if (release is null || !release.IsPublished) return null;
                return VersionUtil.IsNewer(release.Version, CurrentVersion) ? release : null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> DownloadAsync(LatestWindowsReleaseDto release)
        {
            var dir = Path.Combine(Path.GetTempPath(), "SelnoNorUpdate");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "SelnoNorSetup.exe");
            // Removes an installer left by an earlier download so the file is written fresh.
            if (File.Exists(path)) File.Delete(path);
            // Returns once the headers arrive, so the body is then streamed straight to disk
            // instead of being buffered in memory.
            using var resp = await _downloadHttp.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            await using var stream = await resp.Content.ReadAsStreamAsync();
            await using var file = File.Create(path);
            await stream.CopyToAsync(file);
            return path;
        }

        public static void LaunchInstaller(string path)
        {
            // With UseShellExecute set, the path is handed to the Windows shell to open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
    }
}
