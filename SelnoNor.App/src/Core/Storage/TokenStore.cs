/*
 * Keeps the sign-in tokens and the last-used email as JSON in auth_tokens.json, using a
 * read-modify-write cycle with synchronous file access. Every public method takes the single
 * semaphore and then calls ReadLocked and WriteLocked, which assume the lock is already held.
 * Because SemaphoreSlim is not reentrant, taking the lock twice on one call path would deadlock.
 * AccessTokenSync blocks on the same semaphore for callers that cannot await.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelnoNor.App.Core.Storage
{
    public sealed class TokenData
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? LastEmail { get; set; }
    }

    public sealed class TokenStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly string _filePath;
        private readonly SemaphoreSlim _lock = new(1, 1);

        public TokenStore(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            _filePath = Path.Combine(dataDirectory, "auth_tokens.json");
        }

        /// <summary>
        /// Blocks the calling thread until the lock is free, including while an async save holds
        /// it.
        /// </summary>
        public string? AccessTokenSync() => Read().AccessToken;

        public async Task<string?> AccessTokenAsync() => (await ReadAsync()).AccessToken;

        public async Task<string?> RefreshTokenAsync() => (await ReadAsync()).RefreshToken;

        public async Task<string?> LastEmailAsync() => (await ReadAsync()).LastEmail;

        /// <summary>
        /// A null refresh token is omitted from the file because of WhenWritingNull, so it reads
        /// back as null.
        /// </summary>
        public async Task SaveAsync(string accessToken, string? refreshToken)
        {
            await _lock.WaitAsync();
            try
            {
                var data = ReadLocked();
                data.AccessToken = accessToken;
                data.RefreshToken = refreshToken;
                WriteLocked(data);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Replaces only the access token and keeps the stored refresh token and email.
        /// </summary>
        public async Task SaveAccessAsync(string accessToken)
        {
            await _lock.WaitAsync();
            try
            {
                var data = ReadLocked();
                data.AccessToken = accessToken;
                WriteLocked(data);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task SaveLastEmailAsync(string? email)
        {
            await _lock.WaitAsync();
            try
            {
                var data = ReadLocked();
                data.LastEmail = email;
                WriteLocked(data);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Drops both tokens but keeps LastEmail in the file.
        /// </summary>
        public async Task ClearAsync()
        {
            await _lock.WaitAsync();
            try
            {
                var data = ReadLocked();
                data.AccessToken = null;
                data.RefreshToken = null;
                WriteLocked(data);
            }
            finally
            {
                _lock.Release();
            }
        }

        private TokenData Read()
        {
            _lock.Wait();
            try
            {
                return ReadLocked();
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<TokenData> ReadAsync()
        {
            await _lock.WaitAsync();
            try
            {
                return ReadLocked();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The caller must hold _lock. A missing, empty or malformed file each gives an empty
        /// TokenData whose fields are all null.
        /// </summary>
        private TokenData ReadLocked()
        {
            if (!File.Exists(_filePath)) return new TokenData();
            try
            {
                var json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<TokenData>(json, JsonOptions) ?? new TokenData();
            }
            catch
            {
                return new TokenData();
            }
        }

        /// <summary>
        /// The caller must hold _lock. Overwrites the whole file with the given data.
        /// </summary>
        private void WriteLocked(TokenData data)
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            File.WriteAllText(_filePath, json);
        }
    }
}
