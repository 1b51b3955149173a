using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalriRia.Controls;

namespace TalriRia.Views;

/// <summary>
/// Avatar sheet: big avatar at top (photo or letter) with a busy spinner
/// overlay, title, hint, red error note, an image "pick" tile and a red
/// "remove" button. Both buttons are bound to commands and disabled while busy.
/// </summary>
public partial class AvatarSheetView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML; all behavior comes from bindings to AvatarSheetViewModel, so no
    /// handlers live here.
    /// </summary>
    public AvatarSheetView() { InitializeComponent(); }
}
