/*
 * Pressing Enter in a text box moves keyboard focus from the box onto the page itself.
 */
using Avalonia.Input;
using Avalonia.Controls;

namespace TalriRia.Views.Sites;

public partial class SitesPage : UserControl
{
    public SitesPage()
    {
        InitializeComponent();
        // This lets the Focus call in OnJumpKeyDown move focus onto the page.
        Focusable = true;
    }

    private void OnJumpKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && sender is TextBox)
        {
            Focus();
            e.Handled = true;
        }
    }
}
