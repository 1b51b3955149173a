using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalriRia.ViewModels;

/// <summary>App update: the blocking update page and the soft update dialog.</summary>
public partial class MainViewModel
{
    /// <summary>A forced update: the update page blocks the rest of the program.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateCloseVisible))]
    private bool _isAlertUpdateMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateCloseVisible))]
    private bool _isUpdateDialogVisible;

    /// <summary>A soft update dialog can be closed.</summary>
    public bool IsUpdateCloseVisible => IsUpdateDialogVisible && !IsAlertUpdateMode;

    /// <summary>Closes the soft update dialog and stops its download, if one runs.</summary>
    [RelayCommand]
    private void CancelUpdateDialog()
    {
        Services.Update.MsiUpdater.Cancel();
        IsUpdateDialogVisible = false;
    }
}
