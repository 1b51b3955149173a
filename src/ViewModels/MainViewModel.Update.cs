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

    [RelayCommand]
    private void CancelUpdateDialog() => IsUpdateDialogVisible = false;
}
