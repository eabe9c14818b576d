/*
 * Persists user settings as indented JSON in app_settings.json inside the given data directory,
 * with one public getter or setter per setting. Getters go through ReadAsync, which deserializes
 * the whole file on every call and falls back to defaults when the file is missing or unreadable.
 * Setters go through MutateAsync, which reads the file, applies one change and rewrites the full
 * file. One semaphore per store instance serializes these calls, so two setters on the same
 * instance cannot overwrite each other's change. Separate instances pointing at the same file do
 * not share that semaphore.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelnoNor.App.Core.Storage
{
    public sealed class SettingsData
    {
        public string? SelectedServerId { get; set; }
        public string? WgPrivateKey { get; set; }
        public string? WgPublicKey { get; set; }
        /// <summary>
        /// Defaults to true, so a file that lacks this property reads as enabled.
        /// </summary>
        public bool NotificationsEnabled { get; set; } = true;
        public string? DismissedUpdateVersion { get; set; }
        /// <summary>
        /// Starts as an empty list, so default settings and files without the property give an
        /// empty blacklist rather than null.
        /// </summary>
        public List<BlacklistCacheItem> Blacklist { get; set; } = new();
    }

    public sealed class BlacklistCacheItem
    {
        public string PackageName { get; set; } = "";
        public string AppName { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    public sealed class SettingsStore
    {
        /// <summary>
        /// Null properties are left out of the written file, and property names match regardless of
        /// case when reading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _filePath;
        /// <summary>
        /// A count of one makes this an awaitable mutex, and it guards both reading and writing the
        /// file.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public SettingsStore(string dataDirectory)
        {
            // Creates the directory up front so the first write cannot fail on a missing folder.
            // An existing directory is left as is.
            Directory.CreateDirectory(dataDirectory);
            _filePath = Path.Combine(dataDirectory, "app_settings.json");
        }

        public async Task<string?> SelectedServerIdAsync()
            => (await ReadAsync()).SelectedServerId;

        public async Task SetSelectedServerAsync(string? id)
            => await MutateAsync(d => d.SelectedServerId = id);

        /// <summary>
        /// Returns the list from a fresh deserialization, so editing it changes nothing on disk
        /// until it is passed to CacheBlacklistAsync.
        /// </summary>
        public async Task<List<BlacklistCacheItem>> BlacklistCacheAsync()
            => (await ReadAsync()).Blacklist;

        public async Task CacheBlacklistAsync(List<BlacklistCacheItem> items)
            => await MutateAsync(d => d.Blacklist = items);

        public async Task<(string? Private, string? Public)> GetWgKeysAsync()
        {
            var d = await ReadAsync();
            return (d.WgPrivateKey, d.WgPublicKey);
        }

        public async Task SaveWgKeysAsync(string? privateKey, string? publicKey)
            => await MutateAsync(d => { d.WgPrivateKey = privateKey; d.WgPublicKey = publicKey; });

        public async Task<string?> DismissedUpdateVersionAsync()
            => (await ReadAsync()).DismissedUpdateVersion;

        public async Task SetDismissedUpdateVersionAsync(string? version)
            => await MutateAsync(d => d.DismissedUpdateVersion = version);

        /// <summary>
        /// Any failure while reading or parsing the file yields default settings, not just a
        /// missing file.
        /// </summary>
        private async Task<SettingsData> ReadAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!File.Exists(_filePath)) return new SettingsData();
                try
                {
                    var json = await File.ReadAllTextAsync(_filePath);
                    return JsonSerializer.Deserialize<SettingsData>(json, JsonOptions) ?? new SettingsData();
                }
                catch
                {
                    return new SettingsData();
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Holds the lock across the read, the change and the write, so the change is always
        /// applied to the latest file contents. Unlike ReadAsync, only JSON errors are absorbed
        /// here. An I/O error while reading or writing propagates to the caller.
        /// </summary>
        private async Task MutateAsync(Action<SettingsData> mutate)
        {
            await _lock.WaitAsync();
            try
            {
                SettingsData data;
                try
                {
                    data = File.Exists(_filePath)
                        ? JsonSerializer.Deserialize<SettingsData>(await File.ReadAllTextAsync(_filePath), JsonOptions) ?? new SettingsData()
                        : new SettingsData();
                }
                catch (JsonException)
                {
                    // A corrupt file reads as the defaults, as in ReadAsync, and this save replaces it.
                    data = new SettingsData();
                }
                mutate(data);
                await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(data, JsonOptions));
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
