using System;
using System.Threading.Tasks;
using TalriRia.Services.Avatar;

namespace TalriRia.Services.VpnApi;

/// <summary>
/// IAvatarApi поверх /api/androidnative. Транспортные/прочие сбои здесь
/// НЕ маскируются в null: null возвращается только при отсутствии клиента,
/// чтобы репозиторий аватара мог разделять «сервер сказал конкретную ошибку»
/// и «не дошёл до сервера».
/// </summary>
public sealed class ApiAvatarApi : IAvatarApi
{
    private readonly Func<VpnApiClient> _client;

    public ApiAvatarApi(Func<VpnApiClient> client)
    {
        _client = client;
    }

    /// <summary>
    /// The client is looked up on every call. With no client, the task completes with null. Errors
    /// from a real client are passed through unchanged.
    /// </summary>
    public Task<AvatarResponse> SetAsync(string imageBase64)
        => _client()?.AvatarSetAsync(imageBase64) ?? Task.FromResult<AvatarResponse>(null);

    public Task<AvatarResponse> GetAsync()
        => _client()?.AvatarGetAsync() ?? Task.FromResult<AvatarResponse>(null);

    public Task<AvatarResponse> DeleteAsync()
        => _client()?.AvatarDeleteAsync() ?? Task.FromResult<AvatarResponse>(null);
}
