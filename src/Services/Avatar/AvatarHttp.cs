/*
 * Maps a status and body from an avatar call to a response: 429 becomes a rate-limited refusal,
 * 2xx gives the parsed body, and any other status keeps only an explicit refusal, otherwise null.
 */
namespace TalriRia.Services.Avatar;

public static class AvatarHttp
{
    /// <summary>Ответ от четырёх avatar-вызовов: тело или отказ.</summary>
    public static AvatarResponse Interpret(int status, string body)
    {
        var parsed = AvatarResponse.Parse(body);
        if (status == 429) return new AvatarResponse { Status = false, TypeError = AvatarRule.RateLimited,
            Message = parsed?.Message };
        if (status >= 200 && status < 300) return parsed;
        return parsed is { Status: false, TypeError: not null } ? parsed : null;
    }
}
