/*
 * Builds the support view's controls in code: a horizontal wrap panel for quick replies, one
 * styled button per quick reply, and a spaced stack panel for messages. Each button binds to its
 * own data item for its text and command parameter. It finds the nearest ancestor ItemsControl and
 * reads that control's DataContext for IsSupportBusy and SendQuickReplyCommand. The button
 * therefore works only inside an ItemsControl whose context exposes both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace TalriRia.Views;

public partial class SupportPage
{
    // Шаблоны вкладки поддержки: панель быстрых ответов, кнопка ответа, список сообщений.
    private static class SupportTemplates
    {
        public static WrapPanel BuildQuickRepliesPanel() =>
            new WrapPanel { Orientation = Orientation.Horizontal };

        public static Button BuildQuickReplyButton()
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(14, 9, 14, 9),
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(0),
                FontSize = 13,
                FontWeight = FontWeight.Medium,
            };

            button.Bind(ContentControl.ContentProperty, new Binding("Text"));
            // The Not converter turns a true IsSupportBusy into a false IsEnabled, which also
            // activates the :disabled style below.
            button.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsSupportBusy")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                Converter = BoolConverters.Not,
            });

            // Dynamic resources let these colours follow resource changes at runtime instead of
            // being read once.
            button[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("QuickReplyBg");
            button[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");

            // If AppFont is missing or is not a FontFamily, the button keeps its inherited font.
            if (Application.Current?.TryFindResource("AppFont", out var font) == true && font is FontFamily family)
                button.FontFamily = family;

            // The empty binding passes the whole quick-reply item to the command.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(Button.CommandProperty, new Binding("DataContext.SendQuickReplyCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });

            // The hover background goes on the ContentPresenter inside the button's template, not
            // on the button's own Background property.
            var hover = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
            hover.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverMedium")));
            button.Styles.Add(hover);

            var disabled = new Style(x => x.OfType<Button>().Class(":disabled"));
            disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.5));
            button.Styles.Add(disabled);

            return button;
        }

        public static StackPanel BuildMessagesPanel() =>
            new StackPanel { Spacing = 12 };
    }
}
