using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class MainWindow
{
    /// <summary>The tester journal page over the whole canvas while F2 has it open.</summary>
    private Control BuildTesterJournalOverlay()
    {
        var host = new Border { Child = new TesterJournalPage() };
        host[!BackgroundProperty] = new DynamicResourceExtension("AppRoot");
        host.Bind(IsVisibleProperty, new Binding(nameof(MainViewModel.IsTesterJournalVisible)));
        return host;
    }
}
