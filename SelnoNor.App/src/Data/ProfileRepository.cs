/*
 * Thin pass-through to ApiService for the account screen. The only value added here is the request
 * wrapping: the platform is fixed for device registration and the blacklist is wrapped in an
 * update body.
 */
using SelnoNor.App.Core.Network;

namespace SelnoNor.App.Data;

/// <summary>Профиль: аккаунт, реферальная программа, устройство и исключения split-tunnel.</summary>
public sealed class ProfileRepository
{
    private readonly ApiService _api;

    public ProfileRepository(ApiService api) => _api = api;

    public Task<UserMeDto> MeAsync() => _api.MeAsync();

    public Task<ReferralSummaryDto> ReferralAsync() => _api.ReferralMeAsync();

    /// <summary>
    /// The platform is always sent as "windows".
    /// </summary>
    public Task RegisterDeviceAsync(string deviceId)
        => _api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceId = deviceId, Platform = "windows" });

    public Task<List<BlacklistItemDto>> GetBlacklistAsync() => _api.GetBlacklistAsync();

    /// <summary>
    /// The list returned is the server's reply, not the list passed in.
    /// </summary>
    public Task<List<BlacklistItemDto>> UpdateBlacklistAsync(List<BlacklistItemDto> items)
        => _api.UpdateBlacklistAsync(new UpdateBlacklistRequest { Items = items });
}
