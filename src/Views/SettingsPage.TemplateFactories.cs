/*
 * Builds two code-defined control templates for ContentControl, and each call to a template
 * creates a fresh visual tree for the control it is applied to. The tap template is a single
 * stretched, transparent content presenter. The set-row template stacks a transparent border under
 * a content presenter inside a Panel. Each part is registered by name in the template's name scope
 * so it can be found later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalriRia.ViewModels;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Application = Avalonia.Application;

namespace TalriRia.Views;

public partial class SettingsPage : UserControl
{
    internal static FuncControlTemplate<ContentControl> CreateTapContentTemplate() =>
        new FuncControlTemplate<ContentControl>((control, scope) =>
        {
            var presenter = new ContentPresenter
            {
                Name = "avTapContent"
            };
            scope.Register("avTapContent", presenter);

            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // A transparent background, unlike a null one, is hit-testable, so taps on empty space
            // inside the presenter still register; Template priority lets styles or local values
            // override it.
            presenter.SetValue(ContentPresenter.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
            presenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            // Alignment is fixed to Stretch rather than bound, so the control's own content
            // alignment settings have no effect under this template.
            presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

            return presenter;
        });

    internal static FuncControlTemplate<ContentControl> CreateSetRowTemplate() =>
        new FuncControlTemplate<ContentControl>((control, scope) =>
        {
            // Panel overlays its children in the order they are added, so the border added first
            // is drawn behind the content.
            var panel = new Panel();

            var highlight = new Border
            {
                Name = "hl"
            };
            panel.Children.Add(highlight);
            scope.Register("hl", highlight);
            highlight.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);

            var presenter = new ContentPresenter
            {
                Name = "setRowContent"
            };
            panel.Children.Add(presenter);
            scope.Register("setRowContent", presenter);

            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // Padding is applied to the presenter, not the border, so the highlight still covers
            // the full row, including the padded area.
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            return panel;
        });
}
