using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Diagnostics;

namespace TalriRia.Behaviors
{
    /// <summary>
    /// ЛКМ-перетаскивание + инерционный фрибег (fling) для ScrollViewer.
    /// Позиционирование — прямой режим: offset = стартовый − дельта.
    /// Фрибег: после отпускания скорость плавно гасится показательной кривой
    /// (идёт само, без участия пользователя), останавливается при упоре в
    /// границу или когда скорость упала ниже порога.
    /// </summary>
    public class DragScroll
    {
        public static readonly AttachedProperty<bool> EnabledProperty =
            AvaloniaProperty.RegisterAttached<DragScroll, ScrollViewer, bool>(
                "Enabled", false);

        const double DragThreshold = 10;   // px до старта перетаскивания
        const double InertiaTau = 0.325;   // с; время затухания скорости фрибега
        const double MinFlingVelocity = 50; // px/с ниже которой инерция не запускается
        const double StopVelocity = 25;    // px/с, ниже которой инерция заканчивается
        const double MaxFlingVelocity = 4000; // px/с потолок запуска инерции
        const double ReleaseMoveGap = 0.1;    // с; max пауза между MOVED и RELEASED для фрибега.
                                              // если курсор уже не двигается — фрибега нет,
                                              // даже если накопленная скорость осталась.

        // PressTracking
        static ScrollViewer? _sv;
        static Point _startPos;
        static Vector _startOffset;
        static bool _dragging;
        static Cursor? _prevCursor;

        // Сэмплирование скорости указателя
        // тик + сглаживание — см. OnMoved.
        static Point _lastPos;
        static long _lastMoveTs;
        static Vector _velocity;

        // Инерция — идёт по кадрам анимации, не зависит от событий пользователя
        static ScrollViewer? _inertiaSv;
        static Vector _inertiaVel;      // текущая скорость указателя, px/с (положительная = offset уменьшается)
        static long _lastFrameTs;

        DragScroll() { }

        public static void SetEnabled(ScrollViewer o, bool value) => o.SetValue(EnabledProperty, value);
        public static bool GetEnabled(ScrollViewer o) => o.GetValue(EnabledProperty);

        static DragScroll()
        {
            EnabledProperty.Changed.AddClassHandler<ScrollViewer>((sv, e) =>
            {
                sv.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
                sv.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
                sv.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
                sv.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);

                if (e.NewValue is bool b && b)
                {
                    sv.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
                    sv.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
                    sv.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
                    sv.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
                }
            });
        }

        static void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            StopInertia(); // любой клик прямо во время фрибега обрывает его — без пролёта дальше
            if (sender is not ScrollViewer sv) return;
            if (!e.GetCurrentPoint(sv).Properties.IsLeftButtonPressed) return;
            bool vertical = sv.Extent.Height - sv.Viewport.Height > 0.5;
            bool horizontal = sv.Extent.Width - sv.Viewport.Width > 0.5;
            if (!vertical && !horizontal) return;

            // интерактивные элементы (TextBox/Slider/ScrollBar) получают обычный клик
            if (IsDragSensitive(e.Source as Visual, sv)) return;
            // вторая защита: если сам ScrollViewer лежит внутри TextBox → выходим, чтобы не лочить её
            if (sv.FindAncestorOfType<TextBox>() is not null) return;
            // третья защита: если под курсором Button — не перехватывать
            if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) is not null) return;

            _sv = sv;
            _dragging = false;
            _startPos = e.GetPosition(sv);
            _startOffset = sv.Offset;

            // сэмплирование для скорости (фрибег при отпускании)
            _lastPos = _startPos;
            _lastMoveTs = Stopwatch.GetTimestamp();
            _velocity = default;

            // НЕ захватываем указатель и НЕ помечаем handled →
            // клик проваливается к элементу, ЛКМ работает.
        }

        static void OnMoved(object? sender, PointerEventArgs e)
        {
            if (_sv == null || sender != _sv) return;
            if (!e.GetCurrentPoint(_sv).Properties.IsLeftButtonPressed)
            {
                if (_dragging)
                {
                    _sv.Cursor = _prevCursor;
                    _prevCursor = null;
                    if (e.Pointer.Captured == _sv) e.Pointer.Capture(null);
                }
                _sv = null;
                _dragging = false;
                return;
            }

            var p = e.GetPosition(_sv);
            var total = p - _startPos;

            if (!_dragging)
            {
                bool vert = _sv.Extent.Height - _sv.Viewport.Height > 0.5;
                bool hori = _sv.Extent.Width - _sv.Viewport.Width > 0.5;
                if (!(vert && Math.Abs(total.Y) >= DragThreshold
                   || hori && Math.Abs(total.X) >= DragThreshold))
                    return;
                _dragging = true;
                e.Pointer.Capture(_sv);
                _prevCursor = _sv.Cursor;
                _sv.Cursor = new Cursor(StandardCursorType.Hand);
            }

            // скорость указателя во время тяги — фрибег в стиле мобильных
            var now = Stopwatch.GetTimestamp();
            double gap = (now - _lastMoveTs) / (double)Stopwatch.Frequency;
            if (gap > 0.0005)
            {
                // минимальный гэп защищает от всплеска velocity
                // при почти одновременных событиях.
                var inst = new Vector((p.X - _lastPos.X) / gap, (p.Y - _lastPos.Y) / gap);
                _velocity = _velocity * 0.35 + inst * 0.65;
                _lastPos = p;
                _lastMoveTs = now;
            }

            double maxX = Math.Max(0, _sv.Extent.Width - _sv.Viewport.Width);
            double maxY = Math.Max(0, _sv.Extent.Height - _sv.Viewport.Height);
            _sv.Offset = new Vector(
                Math.Clamp(_startOffset.X - total.X, 0, maxX),
                Math.Clamp(_startOffset.Y - total.Y, 0, maxY));
            e.Handled = true;
        }

        static void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_sv == null || sender != _sv) return;

            var sv = _sv;
            bool wasDragging = _dragging;
            _sv = null;
            _dragging = false;

            if (!wasDragging) return;

            e.Handled = true;
            sv.Cursor = _prevCursor;
            _prevCursor = null;
            e.Pointer.Capture(null);

            // если курсор уже некоторое время не двигался, накопленная
            // скорость отражает старое движение, не текущее намерение пользователя.
            double gap = (Stopwatch.GetTimestamp() - _lastMoveTs) / (double)Stopwatch.Frequency;
            if (gap > ReleaseMoveGap) return;

            // порог и потолок скорости — только по оси контента, чтобы единичный
            // выброс по перпендикулярной оси не запускал полноценный фрибег.
            bool vert = sv.Extent.Height - sv.Viewport.Height > 0.5;
            bool hori = sv.Extent.Width - sv.Viewport.Width > 0.5;
            var vel = new Vector(hori ? _velocity.X : 0, vert ? _velocity.Y : 0);
            if (vel.Length < MinFlingVelocity) return;
            if (vel.Length > MaxFlingVelocity) vel *= MaxFlingVelocity / vel.Length;
            StartInertia(sv, vel);
        }

        // любое колёсное событие — прежде всего стоп фрибега: пользователь сам хочет
        static void OnWheel(object? sender, PointerWheelEventArgs e) => StopInertia();

        // ---------------- инерция --------------------------------------------

        static void StartInertia(ScrollViewer sv, Vector pointerVel)
        {
            var root = TopLevel.GetTopLevel(sv);
            if (root == null) return;

            _inertiaSv = sv;
            // offset сдвигается против скорости указателя, скорость затухает экспоненциально
            _inertiaVel = pointerVel;
            _lastFrameTs = Stopwatch.GetTimestamp();
            root.RequestAnimationFrame(InertiaFrame);
        }

        static void StopInertia() => _inertiaSv = null;

        static void InertiaFrame(TimeSpan _)
        {
            var sv = _inertiaSv;
            if (sv == null) return; // остановлены — без перепланирования, цикл кончился
            if (!sv.IsAttachedToVisualTree())
            {
                _inertiaSv = null;
                return;
            }

            var now = Stopwatch.GetTimestamp();
            double dt = Math.Min((now - _lastFrameTs) / (double)Stopwatch.Frequency, 0.05);
            _lastFrameTs = now;

            double maxX = Math.Max(0, sv.Extent.Width - sv.Viewport.Width);
            double maxY = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);

            var prev = sv.Offset;
            var next = new Vector(
                Math.Clamp(prev.X - _inertiaVel.X * dt, 0, maxX),
                Math.Clamp(prev.Y - _inertiaVel.Y * dt, 0, maxY));
            sv.Offset = next;

            // показательное затухание: скорость не падает линейно (ощущается как резкий "стоп"), а плавно вымирает с постоянной tau
            _inertiaVel *= Math.Exp(-dt / InertiaTau);

            // два критерия завершения:
            //  barrierHit — true, пока offset ещё сдвигается; false — упёрлись в границу
            //  скорость уже < StopVelocity (px/s); продолжать — только вызывать лишний frame-update без видимого смысла
            bool barrierHit = Math.Abs(next.X - prev.X) > 0.005 ||
                              Math.Abs(next.Y - prev.Y) > 0.005;

            if (_inertiaVel.Length < StopVelocity || !barrierHit)
            {
                _inertiaSv = null;
                return; // RequestAnimationFrame больше не вызываем — цикл обрывается
            }

            TopLevel.GetTopLevel(sv)?.RequestAnimationFrame(InertiaFrame);
        }

        // ---------------- hit-test -------------------------------------------

        static bool IsDragSensitive(Visual? source, ScrollViewer sv)
        {
            for (var cur = source; cur != null && cur != sv; cur = cur.GetVisualParent())
            {
                if (cur is ScrollBar or Slider or TextBox)
                    return true;
            }
            return false;
        }
    }
}
