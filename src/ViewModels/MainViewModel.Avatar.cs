using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Services;
using TalriRia.Services.Avatar;
using TalriRia.Services.VpnApi;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>
/// Profile photo: the store that keeps it (in the program's folder) and sends it through the backend's
/// avatar endpoints, the photo the Settings header shows, and the avatar sheet opened from there.
/// </summary>
public partial class MainViewModel
{
    private AvatarStore? _avatarStore;
    private byte[]? _avatarPhotoBytes;
    private Bitmap? _avatarPhoto;

    private AvatarStore AvatarStore => _avatarStore ??= CreateAvatarStore();

    private AvatarStore CreateAvatarStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "TalriRia", "avatar");
        var store = new AvatarStore(dir, () => JournalAvatarApi.Wrap(new ApiAvatarApi(() => _vpn.ApiClient), TesterJournal.Instance),
            AvatarImaging.CanDecode,
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            (delayMs, action) => DispatcherTimer.RunOnce(action, TimeSpan.FromMilliseconds(delayMs)),
            text => FileLogger.Instance.LogInfo("AvatarStore", text))
        {
            RefreshMain = () => _ = LoadMainData(),
            Journal = (text, error) => TesterJournal.Instance.Avatar(text, error),
        };
        store.Load();
        store.Changed += OnAvatarChanged;
        return store;
    }

    /// <summary>The photo of the linked e-mail for the Settings header; null shows its letter.</summary>
    public Bitmap? AvatarPhoto
    {
        get
        {
            var bytes = _avatarStore?.PhotoFor(ProfileEmail);
            if (!ReferenceEquals(bytes, _avatarPhotoBytes))
            {
                _avatarPhotoBytes = bytes;
                _avatarPhoto = AvatarSheetViewModel.PhotoBitmap(bytes);
            }
            return _avatarPhoto;
        }
    }

    /// <summary>The open avatar sheet (and its crop sheet); null while it is closed.</summary>
    [ObservableProperty] private AvatarSheetViewModel? _avatarSheet;

    partial void OnIsAvatarSheetVisibleChanged(bool value)
    {
        if (AvatarSheet is { } old)
        {
            AvatarSheet = null;
            old.Dispose();
        }
        if (!value) return;
        var sheet = new AvatarSheetViewModel(AvatarStore, ProfileEmail, PickAvatarFileAsync);
        sheet.CloseRequested += () => IsAvatarSheetVisible = false;
        AvatarSheet = sheet;
    }

    /// <summary>/main's avatar mark for the linked e-mail: the store drops, keeps or fetches the photo.</summary>
    private void ApplyAvatar(MainResponse main)
    {
        AvatarStore.OnMain(main.Main?.Avatar, ProfileEmail);
        OnAvatarChanged();
    }

    private void OnAvatarChanged()
    {
        OnPropertyChanged(nameof(AvatarPhoto));
        OnPropertyChanged(nameof(IsAvatarEditable));
    }

    /// <summary>Avalonia's file dialog on the main window; a file over the decoder's limit comes back empty.</summary>
    private static async Task<(string Name, byte[] Data)?> PickAvatarFileAsync()
    {
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is not { CanOpen: true })
        {
            FileLogger.Instance.LogWarning("MainViewModel", "avatar: no file dialog on this system");
            return null;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = AvatarTexts.PickerTitle,
            FileTypeFilter = [FilePickerFileTypes.ImageAll, FilePickerFileTypes.All],
        });
        if (files.Count == 0) return null;
        using var file = files[0];
        if ((await file.GetBasicPropertiesAsync()).Size > (ulong)AvatarImageRule.PickedMaxFileBytes) return (file.Name, []);
        await using var stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return (file.Name, buffer.ToArray());
    }
}
