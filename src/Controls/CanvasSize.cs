namespace TalriRia.Controls;

/// <summary>
/// The fixed design canvas every page is drawn on (393 by 640), which the window's Viewboxes
/// scale to the real window size. MainWindow's CanvasW/CanvasH hold the same numbers.
/// </summary>
public static class CanvasSize
{
    public const double XamlW = 393.0;
    public const double XamlH = 640.0;
}
