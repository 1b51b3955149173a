namespace TalriRia.Services.Avatar;

/// <summary>The avatar endpoints (avatar_get / avatar_set / avatar_delete) as AvatarStore uses them.</summary>
public interface IAvatarApi
{
    Task<AvatarResponse?> GetAsync();
    Task<AvatarResponse?> SetAsync(string imageBase64);
    Task<AvatarResponse?> DeleteAsync();
}
