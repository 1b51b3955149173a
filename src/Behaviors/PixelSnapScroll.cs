using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System;

namespace TalriRia.Behaviors
{
    /// <summary>
    /// Выравнивает Offset ScrollViewer'а по физическим пикселям.
    /// Дробный offset → контент рисуется с полупиксельным сдвигом → шрифт/граница
    /// "мылится". Подгонка до целого числа физ. px
    /// убирает дробный остаток.
    /// </summary>
    public class PixelSnapScroll
    {
        public static readonly AttachedProperty<bool> EnabledProperty =
            AvaloniaProperty.RegisterAttached<PixelSnapScroll, ScrollViewer, bool>(
                "Enabled", false);

        // Защита от рекурсии: наше присваивание Offset тоже триггерит PropertyChanged.
        // Простой lock-флаг ВЕРНЕЕ чем полагаться только на сравнение.
        static bool _adjusting;

        PixelSnapScroll() { }

        public static void SetEnabled(ScrollViewer o, bool value) => o.SetValue(EnabledProperty, value);
        public static bool GetEnabled(ScrollViewer o) => o.GetValue(EnabledProperty);

        static PixelSnapScroll()
        {
            EnabledProperty.Changed.AddClassHandler<ScrollViewer>((sv, e) =>
            {
                sv.PropertyChanged -= OnScrollViewerPropertyChanged;
                if (e.NewValue is bool b && b)
                    sv.PropertyChanged += OnScrollViewerPropertyChanged;
            });
        }

        static void OnScrollViewerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_adjusting) return;
            if (e.Property != ScrollViewer.OffsetProperty) return;
            if (sender is not ScrollViewer sv) return;

            var top = sv.GetVisualRoot();
            if (top is not Visual visual) return;
            var m = sv.TransformToVisual(visual);
            if (m == null) return;
            double layoutScale = m.Value.M22;
            if (layoutScale <= 0) return;

            double renderScale = (top as TopLevel)?.RenderScaling ?? 1d;
            double physicalPerLayout = layoutScale * renderScale;
            if (physicalPerLayout <= 0) return;

            // snap только Y; X остаётся как есть.
            double layoutCurrentY = sv.Offset.Y;
            double layoutSnappedY = Math.Round(layoutCurrentY * physicalPerLayout) / physicalPerLayout;

            // Шлюз: скипаем микро-перестановки — иначе запускается тяжёлый полный
            // ре-рендер на каждом тике колеса → лаги всего окна.
            if (Math.Abs(layoutSnappedY - layoutCurrentY) <= 0.01) return;

            _adjusting = true;
            try
            {
                sv.Offset = new Vector(sv.Offset.X, layoutSnappedY);
            }
            finally
            {
                _adjusting = false;
            }
        }
    }
}
