using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalriRia.Views;

/// <summary>
/// Puts the overlays that the window builds in code (dialogs and sheets of the other jobs) into
/// the markup's OverlayHost, once, in the order they stack.
/// </summary>
public partial class MainWindow
{
    private void OnOverlayHostLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Panel host || host.Children.Count > 0) return;
        host.Children.AddRange(new Control[]
        {
            BuildServiceCheckSheetView(),
            BuildAvatarSheetView(), BuildAvatarCropSheetView(), BuildEmailSheetView(), BuildRestorePromoView(),
            BuildExitConfirmOverlay(),
            BuildSupportLogsOverlay(),
            BuildTesterJournalOverlay(),
            BuildSmartModeConfirmOverlay(),
            BuildServerUpdatedDialog(),
            BuildMessageDialog(),
            BuildInfoAlertOverlay(),
            BuildUpdateOverlays(),
        });
    }
}
