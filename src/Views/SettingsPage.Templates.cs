/*
 * Builds two control templates in code, each a function that creates a fresh visual tree for every
 * control it dresses and returns the root. Content and layout values flow from the dressed control
 * to the inner presenters through bindings to it, while the fixed background brushes are set
 * directly. Parts are registered by name so styles and code can find them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalriRia.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Returns the presenter itself as the template root, with its content and corner radius
    /// following the dressed control.
    /// </summary>
    public static readonly FuncControlTemplate TapContentTemplate = new FuncControlTemplate((parent, scope) =>
    {
        ContentPresenter presenter = new ContentPresenter { Name = "avTapContent" };
        scope.Register("avTapContent", presenter);
        AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ContentProperty,
            parent.GetObservable(ContentControl.ContentProperty));
        // Any non-null background lets the whole presenter area take pointer input, not only the
        // drawn content.
        presenter.SetValue(ContentPresenter.BackgroundProperty,
            (IBrush)new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
        AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.CornerRadiusProperty,
            parent.GetObservable(TemplatedControl.CornerRadiusProperty));
        // Stretching both ways makes the content fill the whole tappable area.
        presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Stretch, BindingPriority.Template);
        presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty,
            VerticalAlignment.Stretch, BindingPriority.Template);
        return presenter;
    });

    public static readonly FuncControlTemplate SettingsRowTemplate = new FuncControlTemplate((parent, scope) =>
    {
        // A Panel draws later children on top, so the highlight added first always stays behind
        // the content.
        Panel panel = new Panel();

        Border highlight = new Border { Name = "hl" };
        panel.Children.Add(highlight);
        scope.Register("hl", highlight);
        highlight.SetValue(Border.BackgroundProperty,
            (IBrush)new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);

        ContentPresenter content = new ContentPresenter { Name = "setRowContent" };
        panel.Children.Add(content);
        scope.Register("setRowContent", content);
        AvaloniaObjectExtensions.Bind(content, ContentPresenter.ContentProperty,
            parent.GetObservable(ContentControl.ContentProperty));
        // Padding is bound only on the content presenter, so the highlight still covers the padded
        // edge of the row.
        AvaloniaObjectExtensions.Bind(content, ContentPresenter.PaddingProperty,
            parent.GetObservable(TemplatedControl.PaddingProperty));
        AvaloniaObjectExtensions.Bind(content, ContentPresenter.HorizontalContentAlignmentProperty,
            parent.GetObservable(ContentControl.HorizontalContentAlignmentProperty));
        AvaloniaObjectExtensions.Bind(content, ContentPresenter.VerticalContentAlignmentProperty,
            parent.GetObservable(ContentControl.VerticalContentAlignmentProperty));

        return panel;
    });
}
