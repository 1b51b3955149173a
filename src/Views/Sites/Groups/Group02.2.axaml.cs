/*
 * Code-behind for a user control whose constructor builds its interface from markup.
 */
using Avalonia.Controls;

namespace TalriRia.Views.Sites.Groups;

public partial class Group02 : UserControl
{
    public Group02()
    {
        InitializeComponent(true);
    }
}
