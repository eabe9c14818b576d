/*
 * Wraps the backend's REST endpoints in typed async methods that share one HttpClient handed in by
 * the owner, so relative paths such as auth/register resolve against that client's base address.
 * Each public method delegates to one verb helper, which sends the request, disposes the response
 * and passes it to ReadAsync; GetNullableAsync is the exception and parses the body itself. Bodies
 * in both directions use the shared Json.Options. Any non-success status becomes an ApiException,
 * built by ErrorAsync from the error body's HumanMessage or, failing that, from the status code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SelnoNor.App.Core.Network;

/// <summary>
/// Типизированные обёртки над эндпоинтами API.
/// </summary>
public sealed class ApiService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Internal, so only code in this assembly can build the service; the client is kept as given
    /// and never disposed here, so its lifetime stays with the creator.
    /// </summary>
    internal ApiService(HttpClient http) => _http = http;

    // --- Auth ---
    public Task<AuthTokensDto> RegisterAsync(RegisterRequest body) => PostAsync<RegisterRequest, AuthTokensDto>("auth/register", body);
    public Task<AuthTokensDto> LoginAsync(LoginRequest body) => PostAsync<LoginRequest, AuthTokensDto>("auth/login", body);
    public Task<AuthTokensDto> RefreshAsync(RefreshRequest body) => PostAsync<RefreshRequest, AuthTokensDto>("auth/refresh", body);
    /// <summary>
    /// The reply is typed as object, but a success still passes through ReadAsync, so its body must
    /// deserialize to something non-null; a JSON null becomes an ApiException.
    /// </summary>
    public Task LogoutAsync(RefreshRequest body) => PostAsync<RefreshRequest, object>("auth/logout", body);

    // --- Users ---
    public Task<UserMeDto> MeAsync() => GetAsync<UserMeDto>("users/me");
    public Task<UserMeDto> UpdateProfileAsync(UpdateProfileRequest body) => PatchAsync<UpdateProfileRequest, UserMeDto>("users/me", body);
    public Task<object> RegisterDeviceAsync(RegisterDeviceRequest body) => PutAsync<RegisterDeviceRequest, object>("users/me/device", body);
    public Task<List<BlacklistItemDto>> GetBlacklistAsync() => GetAsync<List<BlacklistItemDto>>("users/me/blacklist");
    public Task<List<BlacklistItemDto>> UpdateBlacklistAsync(UpdateBlacklistRequest body) => PutAsync<UpdateBlacklistRequest, List<BlacklistItemDto>>("users/me/blacklist", body);

    // --- Servers ---
    public Task<List<ServerGroupDto>> ServerGroupsAsync() => GetAsync<List<ServerGroupDto>>("servers");
    /// <summary>
    /// The same servers/{serverId}/peers path is used with POST here to obtain a client config and
    /// with DELETE below to disconnect.
    /// </summary>
    public Task<WgClientConfigDto> ConnectPeerAsync(string serverId, ConnectPeerRequest body) =>
        PostAsync<ConnectPeerRequest, WgClientConfigDto>($"servers/{serverId}/peers", body);
    public Task<OkResponse> DisconnectPeerAsync(string serverId) => DeleteAsync<OkResponse>($"servers/{serverId}/peers");

    // --- Subscription ---
    public Task<List<PlanDto>> PlansAsync() => GetAsync<List<PlanDto>>("subscription/plans");
    public Task<SubscriptionStatusDto> SubscriptionStatusAsync() => GetAsync<SubscriptionStatusDto>("subscription");
    public Task<VerifyPurchaseResponse> VerifyPurchaseAsync(VerifyPurchaseRequest body) => PostAsync<VerifyPurchaseRequest, VerifyPurchaseResponse>("subscription/verify", body);

    // --- Payments ---
    public Task<PaymentInitiationDto> InitiatePaymentAsync(InitiatePaymentRequest body) => PostAsync<InitiatePaymentRequest, PaymentInitiationDto>("payments/initiate", body);
    public Task<PaymentStatusDto> PaymentStatusAsync(string orderId) => GetAsync<PaymentStatusDto>($"payments/{orderId}");

    // --- Referral ---
    public Task<ReferralSummaryDto> ReferralMeAsync() => GetAsync<ReferralSummaryDto>("referral/me");

    // --- App / updates ---
    public Task<LatestWindowsReleaseDto?> LatestWindowsUpdateAsync() => GetNullableAsync<LatestWindowsReleaseDto>("app/windows/latest");

    // --- Диагностика ---
    public Task ReportClientErrorAsync(ClientErrorReportRequest body) => PostAsync<ClientErrorReportRequest, object>("client-errors/report", body);

    // --- HTTP-помощники ---
    private async Task<TResponse> GetAsync<TResponse>(string path)
    {
        using var resp = await _http.GetAsync(path);
        return await ReadAsync<TResponse>(resp);
    }

    /// <summary>
    /// Unlike GetAsync, a successful response with an empty or whitespace body yields null instead
    /// of an exception, and a JSON null also yields null; only non-success statuses throw.
    /// </summary>
    private async Task<TResponse?> GetNullableAsync<TResponse>(string path)
    {
        using var resp = await _http.GetAsync(path);
        if (resp.IsSuccessStatusCode)
        {
            // The body is read as text first so that emptiness can be checked before any JSON
            // parsing.
            var raw = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(raw)) return default;
            return JsonSerializer.Deserialize<TResponse>(raw, Json.Options);
        }
        throw await ErrorAsync(resp);
    }

    private async Task<TResponse> PostAsync<TBody, TResponse>(string path, TBody body)
    {
        using var resp = await _http.PostAsJsonAsync(path, body);
        return await ReadAsync<TResponse>(resp);
    }

    private async Task<TResponse> PutAsync<TBody, TResponse>(string path, TBody body)
    {
        using var resp = await _http.PutAsJsonAsync(path, body);
        return await ReadAsync<TResponse>(resp);
    }

    /// <summary>
    /// PATCH has no JSON extension in the HttpClient helpers used here, so the body is serialized
    /// by hand.
    /// </summary>
    private async Task<TResponse> PatchAsync<TBody, TResponse>(string path, TBody body)
    {
        // The using disposes the request and its content when the method returns.
        using var req = new HttpRequestMessage(HttpMethod.Patch, path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, Json.Options), Encoding.UTF8, "application/json")
        };
        using var resp = await _http.SendAsync(req);
        return await ReadAsync<TResponse>(resp);
    }

    private async Task<TResponse> DeleteAsync<TResponse>(string path)
    {
        using var resp = await _http.DeleteAsync(path);
        return await ReadAsync<TResponse>(resp);
    }

    private static async Task<TResponse> ReadAsync<TResponse>(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
        {
            // A null deserialization result, such as a literal null body, raises an ApiException
            // with no status code, which sets it apart from HTTP failures that carry one.
            return await resp.Content.ReadFromJsonAsync<TResponse>(Json.Options)
                   ?? throw new ApiException("Пустой ответ сервера");
        }
        throw await ErrorAsync(resp);
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw await ErrorAsync(resp).
    /// Example: a 404 with a plain-text body fails DeserializeError, so the message becomes Ошибка
    /// NotFound, StatusCode is 404 and RawBody keeps the text.
    /// </summary>
    private static async Task<ApiException> ErrorAsync(HttpResponseMessage resp)
    {
        var raw = await resp.Content.ReadAsStringAsync();
        var err = DeserializeError(raw);
        return new ApiException(err?.HumanMessage ?? $"Ошибка {resp.StatusCode}", (int?)resp.StatusCode, raw);
    }

    /// <summary>
    /// Empty or unparsable error bodies give null, so a malformed error page never hides the HTTP
    /// failure behind a JSON exception.
    /// </summary>
    private static ApiErrorBody? DeserializeError(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonSerializer.Deserialize<ApiErrorBody>(raw, Json.Options); }
        catch { return null; }
    }
}

/// <summary>Исключение API с сообщением, разобранным из тела ответа.</summary>
public sealed class ApiException : Exception
{
    public int? StatusCode { get; }
    public string? RawBody { get; }
    public ApiException(string message, int? statusCode = null, string? rawBody = null) : base(message)
    {
        StatusCode = statusCode;
        RawBody = rawBody;
    }
}

/// <summary>JSON-опции клиента (camelCase).</summary>
public static class Json
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Null properties are left out
    /// of requests, and enums travel as their names, so ServerStatusDto.ONLINE is written and read
    /// as ONLINE.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
