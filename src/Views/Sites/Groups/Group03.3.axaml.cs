/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalriRia.Views.Sites.Groups;

public partial class Group03 : UserControl
{
    public Group03()
    {
        // Builds the child controls declared in the paired XAML.
        InitializeComponent();
    }
}
