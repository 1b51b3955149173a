/*
 * Builds the window's overlay sheet controls: the e-mail and restore sheets get a data context
 * taken from one property of the inherited window data, while the other sheets keep the inherited
 * data context unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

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
    /// No binding is set here, so this sheet inherits the window's data context directly.
    /// </summary>
    private static Control BuildAvatarSheetView()
    {
        return new AvatarSheetView();
    }

    private static Control BuildServiceCheckSheetView()
    {
        return new ServiceCheckSheetView();
    }

    private static Control BuildAvatarCropSheetView()
    {
        return new AvatarCropSheetView();
    }
}
