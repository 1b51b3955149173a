/*
 * Holds the tray menu's icon geometries and small helpers for markup loading and for choosing
 * which buttons keyboard navigation may land on. Each icon is parsed once, when the type is first
 * used, and the static fields are shared by every window instance. IsNavigableButton filters
 * candidate buttons for movement, and IsFocusedButton reports which button currently holds focus,
 * so a caller can find its starting point before stepping among the navigable ones.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace TalriRia.Views
{
    public partial class TrayMenuWindow : Window
    {
        /// <summary>
        /// StreamGeometry.Parse throws on malformed path markup, and since these are static field
        /// initializers, such an error would surface as a type initialization failure the first
        /// time the class is touched.
        /// </summary>
        internal static readonly StreamGeometry HomeIcon = StreamGeometry.Parse(
            "M 3,9.2 L 10,3 L 17,9.2 V 16.2 A 0.8,0.8 0 0 1 16.2,17 H 12.4 V 12 H 7.6 V 17 H 3.8 A 0.8,0.8 0 0 1 3,16.2 Z");

        internal static readonly StreamGeometry HomeRoundedIcon = StreamGeometry.Parse(
            "M 7.88 17.24 V 13.38 Q 7.88 12.27 8.98 12.27 H 11.02 Q 12.12 12.27 12.12 13.38 V 17.24 H 14.77 Q 16.04 17.24 16.04 15.98 V 10.49 H 17.01 Q 18.1 10.35 17.38 9.26 L 11.16 3.76 Q 10 2.74 8.84 3.76 L 2.62 9.26 Q 1.9 10.35 2.99 10.49 H 3.96 V 15.98 Q 3.96 17.24 5.23 17.24 H 7.88");

        internal static readonly StreamGeometry SupportIcon = StreamGeometry.Parse(
            "M 3.69 9.52 V 8.91 A 6.35 6.35 0 0 1 16.38 8.91 V 9.52 M 3.21 9.52 H 4.18 A 1.21 1.21 0 0 1 5.39 10.74 V 13.51 A 1.21 1.21 0 0 1 4.18 14.73 H 3.21 A 1.21 1.21 0 0 1 2 13.51 V 10.74 A 1.21 1.21 0 0 1 3.21 9.52 Z M 15.82 9.52 H 16.79 A 1.21 1.21 0 0 1 18 10.74 V 13.51 A 1.21 1.21 0 0 1 16.79 14.73 H 15.82 A 1.21 1.21 0 0 1 14.61 13.51 V 10.74 A 1.21 1.21 0 0 1 15.82 9.52 Z M 15.77 14.73 Q 15.55 17.42 12.22 17.42");

        /// <summary>
        /// Holds one open line segment with no enclosed area, so a fill alone draws nothing and it
        /// needs a stroke to show.
        /// </summary>
        internal static readonly StreamGeometry SupportMicIcon = StreamGeometry.Parse(
            "M 9.32 17.42 H 11.25");

        internal static readonly StreamGeometry AccountIcon = StreamGeometry.Parse(
            "M 2 10 A 8 8 0 1 1 18 10 A 8 8 0 1 1 2 10 Z M 6.69 8.48 A 3.31 3.31 0 1 1 13.31 8.48 A 3.31 3.31 0 1 1 6.69 8.48 Z M 4.27 15.5 A 7.7 7.7 0 0 1 15.73 15.5");

        internal static readonly StreamGeometry ChatIcon = StreamGeometry.Parse(
            "M 10,3.2 C 5.9,3.2 2.6,6 2.6,9.5 C 2.6,11.2 3.4,12.7 4.6,13.8 L 3.8,16.8 L 7.2,15.4 C 8.1,15.7 9,15.8 10,15.8 C 14.1,15.8 17.4,13 17.4,9.5 C 17.4,6 14.1,3.2 10,3.2 Z M 6.85,9.5 L 6.95,9.5 M 9.95,9.5 L 10.05,9.5 M 13.05,9.5 L 13.15,9.5");

        internal static readonly StreamGeometry ProfileIcon = StreamGeometry.Parse(
            "M 10,3.2 A 3.4,3.4 0 1 1 9.99,3.2 Z M 3.6,17 C 3.6,13.9 6.4,12.4 10,12.4 C 13.6,12.4 16.4,13.9 16.4,17 Z");

        internal static readonly StreamGeometry LogoutIcon = StreamGeometry.Parse(
            "M 7.43 2.88 H 3.7 A 1.2 1.2 0 0 0 2.5 4.09 V 15.91 A 1.2 1.2 0 0 0 3.7 17.12 H 7.43 M 7.97 10 H 17.28 M 13.78 6.28 L 17.5 10 L 13.78 13.72");

        internal static readonly StreamGeometry LogoutAltIcon = StreamGeometry.Parse(
            "M 8,3.5 H 4.6 A 1.1,1.1 0 0 0 3.5,4.6 V 15.4 A 1.1,1.1 0 0 0 4.6,16.5 H 8 M 8.5,10 H 17 M 13.8,6.6 L 17.2,10 L 13.8,13.4");

        /// <summary>
        /// Controls declared in the markup exist on this instance only after this load has run.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        /// <summary>
        /// Effective enabled and visible state include ancestors, so a nav button inside a hidden
        /// or disabled panel is skipped even if its own flags are set.
        /// </summary>
        private static bool IsNavigableButton(Button button)
        {
            return button.Classes.Contains("nav") && button.IsEffectivelyEnabled && button.IsEffectivelyVisible;
        }

        /// <summary>
        /// IsFocused reports direct keyboard focus on the button itself, not on any child within
        /// it.
        /// </summary>
        private static bool IsFocusedButton(Button button)
        {
            return button.IsFocused;
        }
    }
}
