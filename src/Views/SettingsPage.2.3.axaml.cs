/*
 * Builds the control template for settings rows in code: a Panel with a highlight Border beneath a
 * ContentPresenter that mirrors the templated control's content and layout properties.
 * InitializeComponent loads the page's XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Core;
using TalriRia.Models;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// One static instance is shared by every row, and each application of it calls BuildSettingRow
    /// to produce a fresh tree.
    /// </summary>
    private static readonly FuncControlTemplate SettingRowTemplate = new FuncControlTemplate(BuildSettingRow);

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private static Control BuildSettingRow(TemplatedControl owner, INameScope scope)
    {
        var panel = new Panel();

        var highlight = new Border { Name = "hl" };
        // Registering the parts in the template's name scope lets styles and code find them by
        // name.
        scope.Register("hl", highlight);
        // Template priority keeps this transparent default below style setters, so a style
        // targeting hl can replace it.
        highlight.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        panel.Children.Add(highlight);

        var content = new ContentPresenter { Name = "setRowContent" };
        scope.Register("setRowContent", content);
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        content.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        panel.Children.Add(content);

        return panel;
    }
}
