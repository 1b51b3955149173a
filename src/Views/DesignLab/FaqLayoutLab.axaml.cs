using Avalonia.Controls;

namespace TalriRia.Views.DesignLab;

/// <summary>Прототип новой вёрстки FAQ для согласования.
/// Показывает один из четырёх вариантов оформления в зависимости от выбранного варианта.
/// </summary>
public partial class FaqLayoutLab : UserControl {
  public FaqLayoutLab() {
    InitializeComponent();
  }
}
