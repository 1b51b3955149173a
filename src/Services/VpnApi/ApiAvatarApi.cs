/*
 * Forwards avatar set, get and delete calls to whichever VpnApiClient the factory returns at the
 * moment of each call, and hands back an already completed null result when it returns none.
 */
using TalriRia.Services.Avatar;

namespace TalriRia.Services.VpnApi;

/// <summary>
/// Транспорт аватара над эндпоинтами VPN-API: set/get/delete. Без клиента каждый вызов
/// возвращает null.
/// </summary>
public sealed class ApiAvatarApi : IAvatarApi
{
    /// <summary>
    /// Invoked on every call instead of once in the constructor, so a client that appears or
    /// disappears later is picked up.
    /// </summary>
    private readonly Func<VpnApiClient?> _client;

    public ApiAvatarApi(Func<VpnApiClient?> client) => _client = client;

    public Task<AvatarResponse?> SetAsync(string imageBase64)
        => _client() is { } c ? c.AvatarSetAsync(imageBase64) : Task.FromResult<AvatarResponse?>(null);

    public Task<AvatarResponse?> GetAsync()
        => _client() is { } c ? c.AvatarGetAsync() : Task.FromResult<AvatarResponse?>(null);

    public Task<AvatarResponse?> DeleteAsync()
        => _client() is { } c ? c.AvatarDeleteAsync() : Task.FromResult<AvatarResponse?>(null);
}
