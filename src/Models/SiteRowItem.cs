/*
 * Holds one row of the routing list: display text, icon sources and an observable on/off state,
 * with derived flags that tell the view which icon to show.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.Models;

/// <summary>
/// Строка в popup маршрутизации (название, иконка, toggle)
/// </summary>
public partial class SiteRowItem : ObservableObject
{
    public string Letter { get; init; } = "";
    public string Domain { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string IconData { get; init; } = "";
    public double IconViewport { get; init; } = 24;
    public string IconUrl { get; set; } = "";
    public bool HasIconUrl => !string.IsNullOrEmpty(IconUrl);
    /// <summary>
    /// Setting IconBitmap through its generated property also notifies HasIconBitmap and
    /// ShowBundledIcon, which read it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasIconBitmap))] [NotifyPropertyChangedFor(nameof(ShowBundledIcon))]
    private Bitmap? _iconBitmap;
    /// <summary>
    /// These two are never both true, and for the whatsapp, instagram, claude and chatgpt keys both
    /// are false whatever the bitmap.
    /// </summary>
    public bool HasIconBitmap => IconBitmap != null && !IsSelfLogo && !IsChatgpt;
    public bool ShowBundledIcon => IconBitmap == null && !IsSelfLogo && !IsChatgpt;
    public bool IsSelfLogo => Key is "whatsapp" or "instagram" or "claude";
    public bool IsChatgpt => Key == "chatgpt";
    [ObservableProperty] private bool _isEnabled;
    public IBrush BgBrush { get; init; } = Brushes.Gray;
    public string? Group { get; init; }

    // Routing service fields
    public string[] Domains { get; init; } = System.Array.Empty<string>();
    public string Cidrs { get; init; } = "";
    public string Key { get; init; } = "";
}
