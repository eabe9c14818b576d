using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SelnoNor.App.Core.Storage;

namespace SelnoNor.App.Core.Network;

/// <summary>
/// HTTP-клиент API: подставляет access-токен; на 401 один раз обновляет сессию по refresh-токену
/// и повторяет запрос, а если обновить нельзя — сообщает событием сессии.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly TokenStore _tokens;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(TokenStore tokens, string baseUrl)
    {
        _tokens = tokens;
        // ApiService's paths are relative, so the base address must end in "/" to keep its last segment.
        _http = new HttpClient(new AuthHandler(this) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
        };
        Api = new ApiService(_http);
    }

    public ApiService Api { get; }

    public event Action<SessionEvent>? SessionEventRaised;

    /// <summary>
    /// Обновляет сессию по сохранённому refresh-токену. False, если его нет (LoginRequired) или
    /// сервер его отверг (токены стёрты, SessionExpired); сетевые ошибки пробрасываются.
    /// </summary>
    public async Task<bool> RefreshAsync() => await RefreshAfterAsync(await _tokens.AccessTokenAsync());

    /// <summary>Requests that hit 401 together share one refresh: a token newer than the refused one is used as is.</summary>
    private async Task<bool> RefreshAfterAsync(string? refusedAccessToken)
    {
        await _refreshLock.WaitAsync();
        try
        {
            var current = await _tokens.AccessTokenAsync();
            if (!string.IsNullOrEmpty(current) && current != refusedAccessToken) return true;
            return await RefreshLockedAsync();
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<bool> RefreshLockedAsync()
    {
        var refreshToken = await _tokens.RefreshTokenAsync();
        if (string.IsNullOrEmpty(refreshToken))
        {
            SessionEventRaised?.Invoke(SessionEvent.LoginRequired);
            return false;
        }

        AuthTokensDto tokens;
        try
        {
            tokens = await Api.RefreshAsync(new RefreshRequest { RefreshToken = refreshToken });
        }
        catch (ApiException ex) when (ex.StatusCode is >= 400 and < 500)
        {
            await _tokens.ClearAsync();
            SessionEventRaised?.Invoke(SessionEvent.SessionExpired);
            return false;
        }

        var accessToken = tokens.AccessToken ?? throw new ApiException("Пустой ответ сервера");
        if (string.IsNullOrEmpty(tokens.RefreshToken))
            await _tokens.SaveAccessAsync(accessToken);
        else
            await _tokens.SaveAsync(accessToken, tokens.RefreshToken);
        return true;
    }

    public void Dispose() => _http.Dispose();

    private sealed class AuthHandler(ApiClient owner) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var accessToken = owner._tokens.AccessTokenSync();
            Authorize(request, accessToken);
            var response = await base.SendAsync(request, ct);

            var authPath = new Uri(owner._http.BaseAddress!, "auth/").AbsolutePath;
            if (response.StatusCode != HttpStatusCode.Unauthorized
                || request.RequestUri!.AbsolutePath.StartsWith(authPath, StringComparison.Ordinal)
                || !await owner.RefreshAfterAsync(accessToken))
                return response;

            response.Dispose();
            Authorize(request, owner._tokens.AccessTokenSync());
            return await base.SendAsync(request, ct);
        }

        private static void Authorize(HttpRequestMessage request, string? accessToken) =>
            request.Headers.Authorization = string.IsNullOrEmpty(accessToken)
                ? null
                : new AuthenticationHeaderValue("Bearer", accessToken);
    }
}
