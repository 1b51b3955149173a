/*
 * Avalonia user control backed by markup, with no code-behind logic.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalriRia.Views.DesignLab;

public partial class BannerLab : UserControl
{
    public BannerLab()
    {
        // Loads the XAML layout; without this call the control shows nothing.
        InitializeComponent();
    }
}
