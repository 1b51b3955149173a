using Avalonia.Controls;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
}
