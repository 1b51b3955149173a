/*
 * Avalonia user control code-behind; InitializeComponent loads the paired XAML layout.
 */
using Avalonia.Controls;

namespace TalriRia.Views.DesignLab;

public partial class SupportArrangeLab : UserControl
{
    public SupportArrangeLab()
    {
        InitializeComponent();
    }
}
