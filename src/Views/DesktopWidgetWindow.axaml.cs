using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace TalriRia.Views;

/// <summary>
/// Окно виджета.
/// </summary>
public partial class DesktopWidgetWindow : Window
{
}
