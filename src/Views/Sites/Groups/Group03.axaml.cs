/*
 * A user control whose constructor only loads its Group03.axaml layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace TalriRia.Views.Sites.Groups;

public partial class Group03 : UserControl
{
    public Group03() => InitializeComponent();
}
