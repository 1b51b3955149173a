/*
 * Defines a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using static TalriRia.Constants.Strings;

namespace TalriRia.Views.Sites.Groups;

public partial class Group03 : UserControl
{
    public Group03()
    {
        // Builds the child control tree from markup, so named children can be used only after this
        // call.
        InitializeComponent();
    }
}
