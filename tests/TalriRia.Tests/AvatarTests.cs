using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using TalriRia.Services;
using TalriRia.Services.Avatar;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>
/// Profile photo (job 38): the avatar sheet's pick, crop and apply, remove and the refusal of a file that is not a
/// picture, through AvatarStore and ApiAvatarApi against the backend stand-in (it keeps this device's photo); then
/// the rules they rest on: AvatarImaging's EXIF orientation, resize and JPEG size, AvatarCropRule and AvatarRule.
/// </summary>
public class AvatarTests : IDisposable
{
    private const string Email = "Photo.Owner@Example.ru";
    private static readonly VpnService Vpn = new();
    private static ApiAvatarApi AvatarApi => new(() => Vpn.ApiClient);

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "avatar-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private AvatarStore NewStore(string name) => new(Path.Combine(_dir, name), () => AvatarApi, AvatarImaging.CanDecode,
        () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), (_, _) => { });

    private static async Task<AvatarInfo> MainAvatar() => (await Vpn.ApiClient!.GetMainAsync()).Main!.Avatar!;

    /// <summary>The photo the stand-in keeps for this device, or null.</summary>
    private static async Task<byte[]?> Held()
    {
        var state = JsonNode.Parse(await Http.GetStringAsync(Api + "/_test/state"))!;
        return state["devices"]?[Device]?["avatar"]?["image"]?.GetValue<string>() is { } image
            ? Convert.FromBase64String(image) : null;
    }

    /// <summary>A store that has seen /main without a photo on the stand-in.</summary>
    private async Task<AvatarStore> EmptyStore(string name)
    {
        Assert.Equal(true, (await AvatarApi.DeleteAsync())?.Status);
        var store = NewStore(name);
        store.OnMain(await MainAvatar(), Email);
        return store;
    }

    private static Func<Task<(string Name, byte[] Data)?>> Picks(string name, byte[] data) =>
        () => Task.FromResult<(string, byte[])?>((name, data));

    private static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, 95);
        return data.ToArray();
    }

    private static SKBitmap Filled(int w, int h, Func<int, int, SKColor> color)
    {
        var bitmap = new SKBitmap(w, h);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                bitmap.SetPixel(x, y, color(x, y));
        return bitmap;
    }

    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), what);
    }

    // ---- Jobs ----

    [AvaloniaFact]
    public async Task A_picked_PNG_is_cropped_sent_as_a_JPEG_the_stand_in_keeps_and_a_new_store_fetches_back()
    {
        var store = await EmptyStore("first");
        // Half transparent: JPEG has no alpha, so it lands on white.
        using var picture = Filled(600, 400, (x, y) => new SKColor((byte)x, (byte)y, 200, (byte)(x < 300 ? 255 : 0)));
        var sheet = new AvatarSheetViewModel(store, Email, Picks("own.png", Encode(picture, SKEncodedImageFormat.Png)));

        await sheet.PickCommand.ExecuteAsync(null);
        Assert.True(sheet.IsCropping);
        Assert.Equal((600, 400), (sheet.BackgroundImageWidth, sheet.BackgroundImageHeight));
        sheet.Zoom = 2;
        sheet.OffsetX = 1000;
        await sheet.ApplyCommand.ExecuteAsync(null);

        Assert.Null(sheet.ErrorText);
        Assert.False(sheet.IsCropping);
        Assert.True(sheet.HasPhoto);
        var held = await Held();
        Assert.Equal(store.PhotoFor(Email), held);
        Assert.True(held!.Length <= 300 * 1024 && AvatarImageRule.LooksLikeJpeg(held));
        using (var sent = SKBitmap.Decode(held))
        {
            Assert.Equal((256, 256), (sent.Width, sent.Height));
            // Zoom 2 with the picture pushed right frames its left, opaque part: a 200 px square from x 0.
            Assert.InRange(sent.GetPixel(250, 128).Red, 180, 215);
        }

        var again = NewStore("second");
        again.OnMain(await MainAvatar(), Email.ToLowerInvariant());
        await Until(() => again.PhotoFor(Email) != null, "the photo fetched back");
        Assert.Equal(held, again.PhotoFor(Email));
        Assert.Equal(held, File.ReadAllBytes(Path.Combine(_dir, "second", "photo.jpg")));
    }

    [AvaloniaFact]
    public async Task Remove_clears_the_photo_here_and_on_the_stand_in()
    {
        var store = await EmptyStore("first");
        using var picture = Filled(64, 64, (x, _) => x < 32 ? SKColors.Red : SKColors.Blue);
        Assert.Null(await store.UploadAsync(AvatarImaging.EncodeForUpload(picture, store.UploadMaxBytes)!));
        var sheet = new AvatarSheetViewModel(store, Email, Picks("none", []));
        Assert.True(sheet.HasPhoto);

        await sheet.RemoveCommand.ExecuteAsync(null);

        Assert.Null(sheet.ErrorText);
        Assert.False(sheet.HasPhoto);
        Assert.Null(sheet.Photo);
        Assert.Null(await Held());
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "first")));
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_a_picture_is_refused_with_the_programs_message_and_nothing_is_sent()
    {
        var store = await EmptyStore("first");
        var sheet = new AvatarSheetViewModel(store, Email, Picks("notes.png", "not a picture\n"u8.ToArray()));

        await sheet.PickCommand.ExecuteAsync(null);

        Assert.Equal(AvatarTexts.FailOpen, sheet.ErrorText);
        Assert.True(sheet.HasError);
        Assert.False(sheet.IsCropping);
        Assert.Null(await Held());
    }

    // ---- AvatarImaging ----

    private static readonly SKColor[] Quarters = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow];

    /// <summary>The stored picture's quarters as laid out on screen: top-left, top-right, bottom-left, bottom-right.</summary>
    [Theory]
    [InlineData(1, "RGBY")]
    [InlineData(2, "GRYB")]
    [InlineData(3, "YBGR")]
    [InlineData(4, "BYRG")]
    [InlineData(5, "RBGY")]
    [InlineData(6, "BRYG")]
    [InlineData(7, "YGBR")]
    [InlineData(8, "GYRB")]
    public void LoadPicked_turns_the_picture_by_its_EXIF_orientation(int orientation, string shown)
    {
        // 128x64: red, green / blue, yellow.
        using var stored = Filled(128, 64, (x, y) => Quarters[(y < 32 ? 0 : 2) + (x < 64 ? 0 : 1)]);
        var jpeg = Encode(stored, SKEncodedImageFormat.Jpeg);
        byte[] exif = [0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0, 0x2A, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)orientation, 0, 0, 0, 0, 0, 0];

        using var result = AvatarImaging.LoadPicked([.. jpeg[..2], .. exif, .. jpeg[2..]])!;

        var turned = orientation >= 5;
        Assert.Equal(turned ? (64, 128) : (128, 64), (result.Width, result.Height));
        var (w, h) = (result.Width, result.Height);
        var seen = new[] { (w / 4, h / 4), (3 * w / 4, h / 4), (w / 4, 3 * h / 4), (3 * w / 4, 3 * h / 4) }
            .Select(p => "RGBY"[Nearest(result.GetPixel(p.Item1, p.Item2))]);
        Assert.Equal(shown, string.Concat(seen));
    }

    private static int Nearest(SKColor c) => Enumerable.Range(0, 4).MinBy(i =>
        Math.Abs(c.Red - Quarters[i].Red) + Math.Abs(c.Green - Quarters[i].Green) + Math.Abs(c.Blue - Quarters[i].Blue));

    [Fact]
    public void LoadPicked_fits_the_long_side_in_2048_keeping_the_aspect_and_refuses_tiny_or_broken_data()
    {
        // 5000 wide: decoded at half (2500) and then reduced.
        using var wide = new SKBitmap(5000, 1000);
        using (var canvas = new SKCanvas(wide))
        {
            canvas.Clear(SKColors.Teal);
            canvas.DrawRect(0, 0, 2500, 1000, new SKPaint { Color = SKColors.Orange });
        }
        using (var fitted = AvatarImaging.LoadPicked(Encode(wide, SKEncodedImageFormat.Jpeg))!)
            Assert.Equal((2048, 410), (fitted.Width, fitted.Height));
        using (var kept = AvatarImaging.LoadPicked(Encode(Filled(300, 500, (_, _) => SKColors.Teal), SKEncodedImageFormat.Png))!)
            Assert.Equal((300, 500), (kept.Width, kept.Height));

        Assert.Null(AvatarImaging.LoadPicked(Encode(Filled(31, 200, (_, _) => SKColors.Teal), SKEncodedImageFormat.Png)));
        var jpeg = Encode(wide, SKEncodedImageFormat.Jpeg);
        Assert.Null(AvatarImaging.LoadPicked(jpeg[^2000..]));
        Assert.Null(AvatarImaging.LoadPicked([]));
    }

    [Fact]
    public void Crop_cuts_the_framed_square_to_the_side_and_the_JPEG_keeps_within_the_servers_limit()
    {
        // Left half red, right half blue; the square from x 100 is 100 px red, 200 px blue.
        using var picture = Filled(800, 600, (x, _) => x < 200 ? SKColors.Red : SKColors.Blue);
        using var square = AvatarImaging.Crop(picture, new AvatarCropRule.Rect(100, 0, 300), 256)!;
        Assert.Equal((256, 256), (square.Width, square.Height));
        Assert.Equal('R', "RGBY"[Nearest(square.GetPixel(40, 128))]);
        Assert.Equal('B', "RGBY"[Nearest(square.GetPixel(120, 128))]);
        Assert.Null(AvatarImaging.Crop(picture, new AvatarCropRule.Rect(0, 0, 0), 256));

        // Noise compresses worst: at the largest side it still fits 300 KB, never 20 KB.
        var random = new Random(7);
        using var noise = Filled(512, 512, (_, _) => new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
        var sent = AvatarImaging.EncodeForUpload(noise, AvatarImageRule.MaxBytes(300))!;
        Assert.True(sent.Length <= 300 * 1024 && AvatarImageRule.LooksLikeJpeg(sent));
        Assert.Null(AvatarImaging.EncodeForUpload(noise, AvatarImageRule.MaxBytes(20)));
    }

    // ---- AvatarCropRule ----

    [Fact]
    public void CropRect_follows_zoom_and_offset_and_never_leaves_the_picture()
    {
        // 800x600 in a 300 circle: at zoom 1 the 600 px side fills it, centred.
        Assert.Equal(new AvatarCropRule.Rect(100, 0, 600), AvatarCropRule.CropRect(0, 0, 800, 600, 300, 1));
        // Pushed right by 50 screen px (100 picture px) shows the left edge; further is held there.
        Assert.Equal(new AvatarCropRule.Rect(0, 0, 600), AvatarCropRule.CropRect(50, 0, 800, 600, 300, 1));
        Assert.Equal(new AvatarCropRule.Rect(0, 0, 600), AvatarCropRule.CropRect(1000, -1000, 800, 600, 300, 1));
        // Zoom 2 halves the square; zoom beyond the limit counts as 5, NaN as 1.
        Assert.Equal(new AvatarCropRule.Rect(250, 150, 300), AvatarCropRule.CropRect(0, 0, 800, 600, 300, 2));
        Assert.Equal(new AvatarCropRule.Rect(340, 240, 120), AvatarCropRule.CropRect(0, 0, 800, 600, 300, 9));
        Assert.Equal(new AvatarCropRule.Rect(100, 0, 600), AvatarCropRule.CropRect(0, 0, 800, 600, 300, double.NaN));
        Assert.Equal(new AvatarCropRule.Rect(0, 0, 0), AvatarCropRule.CropRect(0, 0, 0, 600, 300, 1));
    }

    [Fact]
    public void ZoomAround_keeps_the_picture_point_under_the_pointer_unless_the_edge_holds_it()
    {
        static double PictureX(double pivot, double offset, double zoom) => 400 + (pivot - offset) / (300.0 / 600 * zoom);

        var (x, y, zoom) = AvatarCropRule.ZoomAround(0, 0, 1, 2, 50, 20, 800, 600, 300);
        Assert.Equal(2, zoom);
        Assert.Equal(PictureX(50, 0, 1), PictureX(50, x, 2), 6);
        Assert.Equal((-50, -20), (x, y));

        // Zooming out to 1 near the edge: the slack is 50 px across and none down, so the offset is clamped.
        Assert.Equal((50, 0, 1), AvatarCropRule.ZoomAround(240, 140, 2, 1, -100, -100, 800, 600, 300));
    }

    // ---- AvatarRule ----

    [Fact]
    public void Decide_fetches_a_new_mark_or_another_owners_photo_and_clears_when_the_server_has_none()
    {
        var withV = new AvatarInfo("v2", true);
        Assert.Equal(AvatarRule.Sync.None, AvatarRule.Decide(null!, "v1", true, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.Clear, AvatarRule.Decide(new AvatarInfo(), "v1", true, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.Clear, AvatarRule.Decide(new AvatarInfo(), null!, true, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.None, AvatarRule.Decide(new AvatarInfo(), null!, false, null!, "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.None, AvatarRule.Decide(withV, "v2", true, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.Fetch, AvatarRule.Decide(withV, "v1", true, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.Fetch, AvatarRule.Decide(withV, "v2", false, "a@x.ru", "a@x.ru"));
        Assert.Equal(AvatarRule.Sync.Fetch, AvatarRule.Decide(withV, "v2", true, "b@x.ru", "a@x.ru"));
    }

    [Fact]
    public void The_photo_shows_only_to_its_owner_and_refusals_read_the_servers_message_first()
    {
        var info = new AvatarInfo("v1");
        Assert.True(AvatarRule.PhotoShown(" A@X.ru ", "a@x.ru", "a@x.ru", true, info));
        Assert.False(AvatarRule.PhotoShown("b@x.ru", "a@x.ru", "a@x.ru", true, info));
        Assert.False(AvatarRule.PhotoShown(null!, "a@x.ru", "a@x.ru", true, info));
        Assert.False(AvatarRule.PhotoShown("a@x.ru", "a@x.ru", "b@x.ru", true, info));
        Assert.False(AvatarRule.PhotoShown("a@x.ru", "a@x.ru", "a@x.ru", true, new AvatarInfo()));

        Assert.Equal("Слишком большая", AvatarRule.RefusalText("too_big", " Слишком большая ", "fallback", "later"));
        Assert.Equal("later", AvatarRule.RefusalText(AvatarRule.RateLimited, "  ", "fallback", "later"));
        Assert.Equal("later", AvatarRule.RefusalText("disabled", null!, "fallback", "later"));
        Assert.Equal("fallback", AvatarRule.RefusalText("bad_image", null!, "fallback", "later"));

        // For 20 s after an own change, a /main with another mark is held back.
        Assert.True(AvatarRule.StaleAfterLocalChange("v1", "v2", 5_000, 20_000));
        Assert.False(AvatarRule.StaleAfterLocalChange("v2", "v2", 5_000, 20_000));
        Assert.False(AvatarRule.StaleAfterLocalChange("v1", "v2", 20_000, 20_000));
    }
}
