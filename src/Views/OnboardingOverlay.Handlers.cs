/*
 * Handles the overlay's pointer, lifecycle and layout events: release or lost capture clears the
 * press flags, loading fetches images, turning visible restarts the flow, and two static helpers
 * size the illustration and measure text.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalriRia.Views;

public partial class OnboardingOverlay : UserControl
{

    private void OnCtaReleased(object? s, PointerReleasedEventArgs e)
    {
        _ctaPressed = false;
    }

    private void OnCtaPointerLost(object? s, PointerCaptureLostEventArgs e)
    {
        _ctaPressed = false;
    }

    private void OnSkipPressed(object? s, PointerPressedEventArgs e)
    {
        _skipPressed = true;
        // Marking the press handled keeps it from reaching controls beneath the skip button.
        e.Handled = true;
    }

    private void OnSkipPointerLost(object? s, PointerCaptureLostEventArgs e)
    {
        _skipPressed = false;
    }

    private void OnLoaded(object? s, EventArgs e)
    {
        LoadImages();
    }
    private void OnVisibleChanged(object? s, RoutedEventArgs e)
    {
        // Start runs only when the overlay becomes visible, not when it hides.
        if (IsVisible)
            Start();
    }

    private void FocusSelf()
    {
        Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    internal static void ApplyPageSize(Grid page, Viewbox illu, Control text)
    {
        double pageHeight = page.Bounds.Height;
        // Bounds stay zero until the first layout pass, so sizing waits for it.
        if (pageHeight <= 0)
            return;
        // Example: a page 400 high with text 150 high gives 400-26-36-150 = 188; the floor of 1
        // keeps it positive.
        double maxHeight = Math.Max(1, pageHeight - 26 - 36 - text.Bounds.Height);
        // The half-pixel tolerance avoids reassigning MaxHeight for sub-pixel changes.
        if (Math.Abs(illu.MaxHeight - maxHeight) > .5)
            illu.MaxHeight = maxHeight;
    }

    internal static double MaxLine(string text, FontFamily font, FontWeight w, double size)
    {
        // The black brush only satisfies the constructor, since just the width is read.
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(font, FontStyle.Normal, w, FontStretch.Normal),
            size,
            Brushes.Black).Width;
    }
}
