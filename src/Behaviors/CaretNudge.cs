using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Reflection;

namespace TalriRia.Behaviors
{
    /// <summary>
    /// Сдвигает рисуемую каретку TextBox по горизонтали на заданное смещение,
    /// меняя только приватные границы каретки у TextPresenter
    /// после каждого их пересчёта.
    /// </summary>
    public sealed class CaretNudge
    {
        public static readonly AttachedProperty<double> OffsetProperty =
            AvaloniaProperty.RegisterAttached<CaretNudge, TextBox, double>(
                "Offset", double.NaN);

        // Приватное поле рисуемой каретки у TextPresenter.
        // Имя под Avalonia 11 стабильно; если изменится — выключится мягко.
        static readonly FieldInfo? CaretBoundsField =
            typeof(TextPresenter).GetField("_caretBounds",
                BindingFlags.NonPublic | BindingFlags.Instance);

        CaretNudge() { }

        public static double GetOffset(TextBox o) => o.GetValue(OffsetProperty);
        public static void SetOffset(TextBox o, double v) => o.SetValue(OffsetProperty, v);

        static CaretNudge()
        {
            OffsetProperty.Changed.AddClassHandler<TextBox>((tb, e) =>
            {
                // Снимаем прежнюю подписку на смену шаблона;
                // при заданном смещении подключаем заново ниже.
                tb.TemplateApplied -= OnTemplateApplied;

                if (CaretBoundsField != null && !double.IsNaN(e.GetNewValue<double>()))
                {
                    tb.TemplateApplied += OnTemplateApplied;
                    if (tb.IsInitialized)
                        Hook(tb.FindDescendantOfType<TextPresenter>());
                }
            });
        }

        static void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
            => Hook(e.NameScope.Find<TextPresenter>("PART_TextPresenter"));

        static void Hook(TextPresenter? presenter)
        {
            if (presenter == null) return;
            presenter.CaretBoundsChanged -= OnCaretBoundsChanged; // без дубля при повтор. подключении
            presenter.CaretBoundsChanged += OnCaretBoundsChanged;
        }

        static void OnCaretBoundsChanged(object? sender, EventArgs e)
        {
            if (CaretBoundsField == null || sender is not TextPresenter presenter)
                return;
            if (presenter.TemplatedParent is not TextBox tb)
                return;

            var nudge = GetOffset(tb);
            if (double.IsNaN(nudge) || nudge == 0)
                return;

            try
            {
                var bounds = (Rect)CaretBoundsField.GetValue(presenter)!;
                // прямое присваивание приватного поля не вызывает CaretBoundsChanged,
                // поэтому бесконечного цикла нет.
                CaretBoundsField.SetValue(presenter,
                    new Rect(bounds.X + nudge, bounds.Y, bounds.Width, bounds.Height));
                presenter.InvalidateVisual();
            }
            catch { }
        }
    }
}
