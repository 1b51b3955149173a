using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class MainWindow
{
    /// <summary>The support logs page over the whole canvas while MainViewModel.SupportLogs is set; it copies to this window's clipboard.</summary>
    private Control BuildSupportLogsOverlay()
    {
        var host = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<SupportViewModel>((logs, _) =>
            {
                logs.Clipboard = Clipboard;
                return new SupportLogsPage();
            }),
        };
        host[!BackgroundProperty] = new DynamicResourceExtension("AppRoot");
        host.Bind(ContentControl.ContentProperty, new Binding(nameof(MainViewModel.SupportLogs)));
        host.Bind(IsVisibleProperty, new Binding(nameof(MainViewModel.SupportLogs)) { Converter = ObjectConverters.IsNotNull });
        return host;
    }
}
