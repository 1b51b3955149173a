/*
 * Serves the avatar calls from two files in a folder: debug_server.jpg with the image and
 * debug_server.v with a version mark. Each call first waits DelayMs and then returns a refusal
 * while FailNext is set. Otherwise SetAsync checks and stores the image, GetAsync returns the
 * description with the image in base64, and DeleteAsync removes both files. A version exists only
 * while both files are present and the mark text is not blank.
 */
using System.Text.Json;

namespace TalriRia.Services.Avatar;

public sealed class DemoAvatarApi : IAvatarApi
{
    public const int Side = 256;
    public const int MaxKb = 300;

    private readonly string _dir;
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Запросы вернут такую ошибку:
    /// — конкретный код отказа (например `too_big`);
    /// — `"network"` → null, запрос не прошёл вообще.
    /// Пока поле не сбросится, все запросы возвращают ошибку.
    /// </summary>
    public string FailNext { get; set; }

    /// <summary>
    /// Задержка ответа — без неё переключение и сохранение происходят мгновенно,
    /// и бесшовность экрана проверить невозможно.
    /// </summary>
    public int DelayMs { get; set; } = 600;

    public DemoAvatarApi(string dir, Func<long> nowMs = null)
    {
        _dir = dir;
        // Without a given clock, UTC Unix milliseconds are used, and that value becomes the mark
        // written by SetAsync.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private string FilePath => Path.Combine(_dir, "debug_server.jpg");
    private string VersionPath => Path.Combine(_dir, "debug_server.v");

    private string Version()
    {
        try
        {
            if (!File.Exists(FilePath) || !File.Exists(VersionPath)) return null;
            var text = File.ReadAllText(VersionPath).Trim();
            return text.Length > 0 ? text : null;
        }
        catch { return null; }
    }

    public AvatarInfo Info() => new(Version(), Edit: true, Side: Side, MaxKb: MaxKb);

    private async Task Pause()
    {
        if (DelayMs > 0) await Task.Delay(DelayMs);
    }

    /// <summary>
    /// Both null and "network" give a null response, which UploadAsync reports as a network
    /// failure. Any other code becomes a refusal with that TypeError.
    /// </summary>
    private AvatarResponse Refusal() => FailNext switch
    {
        null => null,
        "network" => null,
        var clear => new AvatarResponse { Status = false, TypeError = clear },
    };

    public async Task<AvatarResponse> SetAsync(string imageBase64)
    {
        await Pause();
        if (FailNext != null) return Refusal();

        byte[] data;
        try { data = Convert.FromBase64String(imageBase64); }
        catch (FormatException) { data = null; }
        if (!AvatarImageRule.LooksLikeJpeg(data))
            return new AvatarResponse { Status = false, TypeError = "bad_image",
                Message = "Не получилось прочитать картинку. Выберите другую" };
        // The limit is 300 × 1024 = 307,200 bytes.
        if (data.Length > MaxKb * 1024)
            return new AvatarResponse { Status = false, TypeError = "too_big",
                Message = "Картинка слишком большая" };

        Directory.CreateDirectory(_dir);
        File.WriteAllBytes(FilePath, data);
        // The mark is the time in lowercase hex, so a save in a later millisecond gets a different
        // mark; 4096 ms is written as 1000.
        File.WriteAllText(VersionPath, _nowMs().ToString("x"));
        return new AvatarResponse { Status = true, Info = Info() };
    }

    public async Task<AvatarResponse> GetAsync()
    {
        await Pause();
        if (FailNext != null) return Refusal();

        var mark = Version();
        string image = null;
        if (mark != null)
        {
            // An unreadable file leaves Image null while Info still carries the mark, which the
            // store counts as a failed download.
            try { image = Convert.ToBase64String(File.ReadAllBytes(FilePath)); }
            catch { }
        }
        return new AvatarResponse { Status = true, Info = Info(), Image = image };
    }

    public async Task<AvatarResponse> DeleteAsync()
    {
        await Pause();
        if (FailNext != null) return Refusal();

        try { File.Delete(FilePath); } catch { }
        try { File.Delete(VersionPath); } catch { }
        return new AvatarResponse { Status = true, Info = Info() };
    }
}
