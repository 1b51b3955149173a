/*
 * Code-behind for the announcement card, whose layout and command bindings come entirely from XAML
 * loaded at construction.
 */
using Avalonia.Controls;

namespace TalriRia.Views;

/// <summary>
/// Баннер «виджет на рабочем столе»: карточка шириной 348 с отступом 16 от краёв.
/// </summary>
public partial class WidgetNewsOverlay : UserControl
{
    public WidgetNewsOverlay() { InitializeComponent(); }
}
