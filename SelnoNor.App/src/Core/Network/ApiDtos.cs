/*
 * Plain mutable classes that are serialized as request bodies or filled from responses. Required
 * strings default to "", and fields the server may leave out are nullable. ApiClient and
 * AuthRepository read AuthTokensDto to store the session, and ApiErrorBody turns an error response
 * into text.
 */
namespace SelnoNor.App.Core.Network;

// Request and response bodies of the API; names follow Json.Options (camelCase, enums as strings).

public sealed class AuthTokensDto
{
    /// <summary>
    /// A null value makes ApiClient's refresh and AuthRepository's login and registration throw
    /// ApiException instead of storing anything.
    /// </summary>
    public string? AccessToken { get; set; }
    /// <summary>
    /// When a refresh reply leaves this blank, ApiClient saves only the new access token through
    /// SaveAccessAsync.
    /// </summary>
    public string? RefreshToken { get; set; }
}

public sealed class RegisterRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class UserMeDto
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class UpdateProfileRequest
{
    /// <summary>
    /// Nullable, unlike the other request fields, so a body can be sent without an e-mail value.
    /// </summary>
    public string? Email { get; set; }
}

public sealed class RegisterDeviceRequest
{
    public string DeviceId { get; set; } = "";
    public string Platform { get; set; } = "";
}

public sealed class BlacklistItemDto
{
    public string PackageName { get; set; } = "";
    public string AppName { get; set; } = "";
    public bool Enabled { get; set; }
}

public sealed class UpdateBlacklistRequest
{
    /// <summary>
    /// The whole list is sent, and ProfileRepository returns the server's list from the reply.
    /// </summary>
    public List<BlacklistItemDto> Items { get; set; } = new();
}

public sealed class ServerGroupDto
{
    public string Country { get; set; } = "";
    public string FlagEmoji { get; set; } = "";
    public List<VpnServerDto> Servers { get; set; } = new();
}

public sealed class VpnServerDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Ipv4 { get; set; } = "";
    public int ProbePort { get; set; }
    public ServerStatusDto Status { get; set; }
    /// <summary>
    /// Null until ServersRepository.PingAsync stores the probe's result here; a later ping
    /// overwrites it.
    /// </summary>
    public long? PingMs { get; set; }
}

public sealed class ConnectPeerRequest
{
    public string PublicKey { get; set; } = "";
}

public sealed class WgClientConfigDto
{
    public string ServerId { get; set; } = "";
    public string ClientIp { get; set; } = "";
    /// <summary>
    /// Nullable, so a reply without DNS servers still deserializes.
    /// </summary>
    public List<string>? Dns { get; set; }
    /// <summary>
    /// Together with the fields below, these are the tunnel settings the server returns for one
    /// connected peer.
    /// </summary>
    public int Mtu { get; set; }
    public string ServerPublicKey { get; set; } = "";
    public string ServerEndpoint { get; set; } = "";
    public int EndpointPort { get; set; }
    public int Keepalive { get; set; }
}

public sealed class OkResponse
{
    public bool Ok { get; set; }
}

public sealed class PlanDto
{
    public string ProductId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Price { get; set; } = "";
}

public sealed class SubscriptionStatusDto
{
    public bool HasActive { get; set; }
    public SubscriptionDto? Subscription { get; set; }
}

public sealed class SubscriptionDto
{
    /// <summary>
    /// Kept as the raw string from the server and not parsed here.
    /// </summary>
    public string? ValidUntil { get; set; }
}

public sealed class VerifyPurchaseRequest
{
    public string OrderId { get; set; } = "";
}

public sealed class VerifyPurchaseResponse
{
    public bool HasActive { get; set; }
}

public sealed class InitiatePaymentRequest
{
    public string ProductId { get; set; } = "";
}

public sealed class PaymentInitiationDto
{
    public string OrderId { get; set; } = "";
    public string PaymentUrl { get; set; } = "";
}

public sealed class PaymentStatusDto
{
    public string OrderId { get; set; } = "";
    /// <summary>
    /// SubscriptionRepository.RestoreAsync keeps its pending order only while this equals
    /// "PENDING".
    /// </summary>
    public string Status { get; set; } = "";
}

public sealed class ReferralSummaryDto
{
    public string Code { get; set; } = "";
    public int InvitedCount { get; set; }
}

public sealed class LatestWindowsReleaseDto
{
    public string Version { get; set; } = "";
    public bool IsPublished { get; set; }
    /// <summary>
    /// Nullable, so a release reply may carry no download link.
    /// </summary>
    public string? DownloadUrl { get; set; }
    public long SizeBytes { get; set; }
    public string? Notes { get; set; }
}

public sealed class ClientErrorReportRequest
{
    public string Message { get; set; } = "";
    public string? Context { get; set; }
    public string? AppVersion { get; set; }
    public string? Os { get; set; }
}

public sealed class ApiErrorBody
{
    /// <summary>
    /// Used only through HumanMessage, which prefers this over Error when it is not blank.
    /// </summary>
    public string? Message { get; set; }
    public string? Error { get; set; }

    /// <summary>The first of Message and Error that is not blank.</summary>
    public string? HumanMessage =>
        !string.IsNullOrWhiteSpace(Message) ? Message : !string.IsNullOrWhiteSpace(Error) ? Error : null;
}
