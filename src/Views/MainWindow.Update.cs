using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalriRia.Views;

/// <summary>
/// The app update's two surfaces: the soft update dialog (Update, «Позже», close) and, for a forced
/// update, the AlertUpdatePage over the whole window. Both show the view model's AlertUpdate.
/// </summary>
public partial class MainWindow
{
    private Control BuildUpdateOverlays()
    {
        var page = new AlertUpdatePage();
        page.Bind(DataContextProperty, new Binding("AlertUpdate"));
        var pageHost = new Panel { Children = { page } };
        pageHost.Bind(IsVisibleProperty, new Binding("IsAlertUpdateMode"));
        return new Panel { Children = { BuildUpdateDialog(), pageHost } };
    }

    private Control BuildUpdateDialog()
    {
        TextBlock Text(string path, double size, string brush)
        {
            var text = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brush));
            return text;
        }

        var title = Text("AlertUpdate.Title", 17, "TextPrimary");
        title.FontWeight = FontWeight.SemiBold;
        title.Margin = new Thickness(0, 0, 36, 0);
        var close = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        close.Classes.Add("sheetClose");
        close.Content = new Avalonia.Controls.Shapes.Path { Classes = { "sheetClose" }, Data = Geometry.Parse("M0,0 L10,10 M10,0 L0,10") };
        close.Bind(IsVisibleProperty, new Binding("IsUpdateCloseVisible"));
        close.Bind(Button.CommandProperty, new Binding("CancelUpdateDialogCommand"));
        var head = new Grid { Children = { title, close } };

        var message = Text("AlertUpdate.Subtitle", 14, "TextSecondary");
        message.Bind(IsVisibleProperty, new Binding("AlertUpdate.IsSubtitleVisible"));

        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
        bar.Bind(RangeBase.ValueProperty, new Binding("AlertUpdate.Progress"));
        bar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("AlertUpdate.IsProgressIndeterminate"));
        var progress = new StackPanel { Spacing = 6, Children = { bar, Text("AlertUpdate.StatusText", 13, "TextSecondary") } };
        progress.Bind(IsVisibleProperty, new Binding("AlertUpdate.IsDownloading"));

        var error = Text("AlertUpdate.StatusText", 13, "TextPrimary");
        error.Bind(IsVisibleProperty, new Binding("AlertUpdate.HasError"));

        var update = new Button { HorizontalContentAlignment = HorizontalAlignment.Center };
        update.Classes.Add("macPrimary");
        update.Bind(ContentControl.ContentProperty, new Binding("AlertUpdate.UpdateButtonText"));
        update.Bind(Button.CommandProperty, new Binding("AlertUpdate.UpdateCommand"));
        var later = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        later.Bind(ContentControl.ContentProperty, new Binding("AlertUpdate.LaterButtonText"));
        later.Bind(Button.CommandProperty, new Binding("DismissUpdateCommand"));
        later.Bind(IsVisibleProperty, new Binding("AlertUpdate.CanDismiss"));
        var buttons = new StackPanel { Spacing = 8, Children = { update, later } };
        buttons.Bind(IsVisibleProperty, new Binding("!AlertUpdate.IsDownloading"));

        return DialogOverlay("IsUpdateDialogVisible",
            new StackPanel { Spacing = 10, Children = { head, message, progress, error, buttons } }, OnOverlayClick);
    }
}
