/*
 * Builds the support logs view and scrolls its log viewer to the bottom each time it joins the
 * visual tree.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace TalriRia.Views;

public partial class SupportLogsPage : UserControl
{
    public SupportLogsPage()
    {
        InitializeComponent();
        // Background priority runs the scroll after pending layout, so the end offset reflects
        // loaded content; a missing LogScroll does nothing.
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() =>
                    this.FindControl<ScrollViewer>("LogScroll")?.ScrollToEnd(),
                DispatcherPriority.Background);
    }
}
