/*
 * Code-behind for an Avalonia user control defined in markup.
 */
using Avalonia.Controls;

namespace TalriRia.Views.DesignLab;

public partial class ModalLab : UserControl
{
    public ModalLab()
    {
        // Builds the markup's controls; they're absent before this call.
        InitializeComponent();
    }
}
