/*
 * Loads the page's markup and, once the page is shown, scrolls the log view to its end.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace TalriRia.Views;

public partial class SupportLogsPage : UserControl
{
    public SupportLogsPage()
    {
        InitializeComponent(true);
        // Background priority runs the scroll after pending layout, so the end reflects the
        // measured content.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
            this.FindControl<ScrollViewer>("LogScroll")?.ScrollToEnd(), DispatcherPriority.Background);
    }
}
