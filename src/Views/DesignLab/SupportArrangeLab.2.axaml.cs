namespace TalriRia.Views.DesignLab;
public partial class SupportArrangeLab : Avalonia.Controls.UserControl
{
}
