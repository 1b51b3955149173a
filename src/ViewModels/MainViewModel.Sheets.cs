using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using TalriRia.Models;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>
/// The Share, QR and About bottom sheets. Share and QR carry one link (its QR code is drawn with
/// QRCoder); the legal links (LegalLinks) are built on that link's host. About shows /main's
/// tariffs.depend about_view texts and the program's version. The sheet closes by CloseSheetCommand
/// (scrim, drag, Escape).
/// </summary>
public partial class MainViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShareTermsUrl), nameof(SharePrivacyUrl))]
    private string? _shareUrl;

    [ObservableProperty] private Bitmap? _shareQrImage;

    public string? ShareTermsUrl => LegalLinks.Terms(ShareUrl);
    public string? SharePrivacyUrl => LegalLinks.Privacy(ShareUrl);

    public string AppVersionText =>
        "Версия " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0");

    /// <summary>Opens the Share sheet for a link.</summary>
    [RelayCommand]
    private void OpenShareSheet(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        ShareUrl = url.Trim();
        SheetKind = SheetKind.Share;
    }

    /// <summary>Shows the shared link as a QR code.</summary>
    [RelayCommand]
    private void OpenQrSheet()
    {
        if (ShareUrl is not { } url) return;
        ShareQrImage = QrBitmap(url);
        SheetKind = SheetKind.Qr;
    }

    [RelayCommand]
    private void OpenAboutSheet() => SheetKind = SheetKind.About;

    [RelayCommand]
    private Task CopyShareLink() => CopyToClipboardAsync(ShareUrl);

    private static Bitmap QrBitmap(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new Bitmap(new MemoryStream(new PngByteQRCode(data).GetGraphic(8)));
    }
}
