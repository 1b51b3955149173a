using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalriRia.Views;

public partial class EmailSheetView : UserControl
{
}
