/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using System.Diagnostics.CodeAnalysis;
using TalriRia.Converters;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalriRia.Controls;

namespace TalriRia.Views;

public partial class AlertUpdatePage : UserControl
{
    /// <summary>
    /// Without this call, the control's XAML content would never be loaded.
    /// </summary>
    public AlertUpdatePage() => this.InitializeComponent();
}
