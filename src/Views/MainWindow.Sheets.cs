/*
 * Builds the window's overlay sheet controls: the e-mail, restore and avatar sheets get a data
 * context taken from one property of the inherited window data, while the service check sheet keeps
 * the inherited data context unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    private static Control BuildEmailSheetView()
    {
        var view = new EmailSheetView();
        // The path resolves against the parent's data context, so replacing EmailSheet there
        // re-targets this view.
        view.Bind(DataContextProperty, new Binding("EmailSheet"));
        return view;
    }

    private static Control BuildRestorePromoView()
    {
        var view = new RestorePromoView();
        view.Bind(DataContextProperty, new Binding("RestorePromo"));
        return view;
    }

    /// <summary>
    /// The avatar sheet takes MainViewModel.AvatarSheet as its data context and shows while it is
    /// set: a card at the bottom over a scrim, a tap on the scrim closes it.
    /// </summary>
    private static Control BuildAvatarSheetView()
    {
        var scrim = new Border();
        scrim[!Border.BackgroundProperty] = new DynamicResourceExtension("BgOverlay");
        scrim.PointerPressed += (_, _) => (scrim.DataContext as AvatarSheetViewModel)?.CloseCommand.Execute(null);
        var card = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(22, 22, 0, 0),
            Child = new AvatarSheetView(),
        };
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("SheetBg");
        var host = new Panel { Children = { scrim, card } };
        host.Bind(DataContextProperty, new Binding("AvatarSheet"));
        host.Bind(IsVisibleProperty, new Binding("DataContext")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
            Converter = ObjectConverters.IsNotNull,
        });
        return host;
    }

    private static Control BuildServiceCheckSheetView()
    {
        return new ServiceCheckSheetView();
    }

    /// <summary>The crop sheet over the whole canvas while the open avatar sheet crops a picked photo.</summary>
    private static Control BuildAvatarCropSheetView()
    {
        var view = new AvatarCropSheetView();
        view.Bind(DataContextProperty, new Binding("AvatarSheet"));
        view.Bind(IsVisibleProperty, new Binding(nameof(AvatarSheetViewModel.IsCropping)) { FallbackValue = false });
        return view;
    }
}
