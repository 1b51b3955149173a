using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using TalriRia.Services.Avatar;

namespace TalriRia.ViewModels;

/// <summary>
/// The avatar sheet (pick, remove) and its crop sheet (apply, cancel) over one AvatarStore: a picked
/// file is decoded by AvatarImaging, framed on the crop stage, cut to the server's side as a JPEG and
/// handed to the store, which keeps it and sends it to the backend.
/// </summary>
public sealed partial class AvatarSheetViewModel : ObservableObject, IDisposable
{
    /// <summary>The crop circle on the design canvas; the offsets of the crop stage are read against it.</summary>
    public const double CropDiameter = 300;

    private readonly AvatarStore _store;
    private readonly Func<Task<(string Name, byte[] Data)?>> _pick;
    private SKBitmap? _picked;
    private byte[]? _shownImage;
    private bool _working;

    /// <param name="pick">Asks the user for a file: its name and bytes, or null when nothing was picked.</param>
    public AvatarSheetViewModel(AvatarStore store, string? email, Func<Task<(string Name, byte[] Data)?>> pick)
    {
        _store = store;
        _pick = pick;
        Email = email;
        _store.Changed += OnStoreChanged;
        OnStoreChanged();
    }

    public event Action? CloseRequested;

    public string? Email { get; }
    public string Title => AvatarTexts.SheetTitle;
    public string Subtitle => AvatarTexts.SheetHint;
    public string PickLabel => AvatarTexts.PickFile;
    public string RemoveLabel => AvatarTexts.Remove;

    [ObservableProperty] private Bitmap? _photo;
    [ObservableProperty] private bool _hasPhoto;
    [ObservableProperty] private bool _showPickButton;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorText;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    // ---- Crop sheet ----

    public string RuntimeCancel => AvatarTexts.Cancel;
    public string RuntimeApply => AvatarTexts.Done;
    public double SelectionDiameter => CropDiameter;
    public double MaxZoom => AvatarCropRule.MaxZoom;

    [ObservableProperty] private bool _isCropping;
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private Bitmap? _backgroundPreview;
    [ObservableProperty] private int _backgroundImageWidth;
    [ObservableProperty] private int _backgroundImageHeight;
    [ObservableProperty] private double _zoom = 1;
    [ObservableProperty] private double _offsetX;
    [ObservableProperty] private double _offsetY;

    /// <summary>A file that does not decode as a picture is refused with the program's message.</summary>
    [RelayCommand]
    private async Task Pick()
    {
        if (IsBusy) return;
        ErrorText = null;
        if (await _pick() is not { } file) return;
        SetWorking(true);
        var bitmap = await Task.Run(() => AvatarImaging.LoadPicked(file.Data));
        SetWorking(false);
        if (bitmap == null)
        {
            ErrorText = AvatarTexts.FailOpen;
            return;
        }
        _picked = bitmap;
        BackgroundPreview = new Bitmap(PixelFormat.Rgba8888, AlphaFormat.Premul, bitmap.GetPixels(),
            new PixelSize(bitmap.Width, bitmap.Height), new Vector(96, 96), bitmap.RowBytes);
        BackgroundImageWidth = bitmap.Width;
        BackgroundImageHeight = bitmap.Height;
        Zoom = 1;
        OffsetX = OffsetY = 0;
        CurrentFile = file.Name;
        IsCropping = true;
    }

    /// <summary>The framed square, at the server's side and within its size, goes to the store.</summary>
    [RelayCommand]
    private async Task Apply()
    {
        if (_picked is not { } picked || IsBusy) return;
        var rect = AvatarCropRule.CropRect(OffsetX, OffsetY, picked.Width, picked.Height, CropDiameter, Zoom);
        int side = _store.UploadSide, maxBytes = _store.UploadMaxBytes;
        _picked = null;
        CloseCrop();
        SetWorking(true);
        var jpeg = await Task.Run(() =>
        {
            using (picked)
            using (var square = AvatarImaging.Crop(picked, rect, side))
                return square == null ? null : AvatarImaging.EncodeForUpload(square, maxBytes);
        });
        SetWorking(false);
        ErrorText = jpeg == null ? AvatarTexts.FailOpen : await _store.UploadAsync(jpeg);
    }

    [RelayCommand]
    private void Cancel()
    {
        _picked?.Dispose();
        _picked = null;
        CloseCrop();
    }

    [RelayCommand]
    private async Task Remove()
    {
        if (IsBusy) return;
        ErrorText = null;
        ErrorText = await _store.RemoveAsync();
    }

    /// <summary>A tap beside the sheet closes it (the crop sheet is closed by its own buttons).</summary>
    [RelayCommand]
    private void Close()
    {
        if (!IsCropping) CloseRequested?.Invoke();
    }

    private void CloseCrop()
    {
        IsCropping = false;
        var preview = BackgroundPreview;
        BackgroundPreview = null;
        preview?.Dispose();
    }

    private void SetWorking(bool value)
    {
        _working = value;
        IsBusy = _store.Busy || _working;
    }

    private void OnStoreChanged()
    {
        var image = _store.PhotoFor(Email);
        if (!ReferenceEquals(image, _shownImage))
        {
            _shownImage = image;
            Photo = PhotoBitmap(image);
        }
        HasPhoto = Photo != null;
        ShowPickButton = _store.CanEdit;
        IsBusy = _store.Busy || _working;
    }

    /// <summary>The store's JPEG as a bitmap; null when there is none or it does not decode.</summary>
    public static Bitmap? PhotoBitmap(byte[]? jpeg)
    {
        if (jpeg == null) return null;
        try
        {
            using var stream = new MemoryStream(jpeg);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _store.Changed -= OnStoreChanged;
        _picked?.Dispose();
        _picked = null;
    }
}
