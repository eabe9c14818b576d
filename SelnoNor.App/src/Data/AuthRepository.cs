using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Storage;

namespace SelnoNor.App.Data;

/// <summary>Вход, регистрация, выход и проверка сохранённой сессии.</summary>
public sealed class AuthRepository
{
    private readonly ApiService _api;
    private readonly ApiClient _client;
    private readonly TokenStore _tokens;

    public AuthRepository(ApiService api, ApiClient client, TokenStore tokens)
    {
        _api = api;
        _client = client;
        _tokens = tokens;
    }

    /// <summary>
    /// Start of the app: true when the stored session is still accepted (refreshed through
    /// ApiClient); network errors are left to the caller.
    /// </summary>
    public async Task<bool> EnsureSessionAsync()
    {
        if (string.IsNullOrEmpty(await _tokens.RefreshTokenAsync())) return false;
        return await _client.RefreshAsync();
    }

    public async Task<bool> IsLoggedInAsync() => !string.IsNullOrEmpty(await _tokens.AccessTokenAsync());

    public async Task LoginAsync(string email, string password)
        => await SaveAsync(email, await _api.LoginAsync(new LoginRequest { Email = email, Password = password }));

    public async Task RegisterAsync(string email, string password)
        => await SaveAsync(email, await _api.RegisterAsync(new RegisterRequest { Email = email, Password = password }));

    /// <summary>The server's logout is best effort; the local tokens are cleared in any case.</summary>
    public async Task LogoutAsync()
    {
        var refreshToken = await _tokens.RefreshTokenAsync();
        if (!string.IsNullOrEmpty(refreshToken))
        {
            try { await _api.LogoutAsync(new RefreshRequest { RefreshToken = refreshToken }); } catch { }
        }
        await _tokens.ClearAsync();
    }

    public Task<string?> LastEmailAsync() => _tokens.LastEmailAsync();

    private async Task SaveAsync(string email, AuthTokensDto tokens)
    {
        await _tokens.SaveAsync(tokens.AccessToken ?? throw new ApiException("Пустой ответ сервера"), tokens.RefreshToken);
        await _tokens.SaveLastEmailAsync(email);
    }
}
