using System;
using System.Windows.Input;
using Avalonia.Media.Transformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalriRia.Models;

/// <summary>
/// Notification model for the app notification system
/// </summary>
public class Notification : ObservableObject
{
    /// <summary>
    /// Unique identifier for the notification
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Message text to display
    /// </summary>
    public string Message { get; set; } = string.Empty;

    private AppNotificationType _type;
    /// <summary>
    /// Notification type
    /// </summary>
    public AppNotificationType Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    /// <summary>
    /// Action button text (optional)
    /// </summary>
    public string ActionText { get; set; }

    /// <summary>
    /// Whether the notification has an action button
    /// </summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionText) && ActionCommand != null;

    /// <summary>
    /// Command to execute when action button is clicked
    /// </summary>
    public ICommand ActionCommand { get; set; }

    private bool _isShown;
    /// <summary>
    /// Whether the notification is currently visible
    /// </summary>
    public bool IsShown
    {
        get => _isShown;
        set
        {
            if (SetProperty(ref _isShown, value))
            {
                OnPropertyChanged(nameof(TransformOps));
                OnPropertyChanged(nameof(RemovalOpacity));
            }
        }
    }

    private bool _isRemoving;
    /// <summary>
    /// Whether the notification is being removed (fade out animation)
    /// </summary>
    public bool IsRemoving
    {
        get => _isRemoving;
        set
        {
            if (SetProperty(ref _isRemoving, value))
            {
                OnPropertyChanged(nameof(TransformOps));
                OnPropertyChanged(nameof(RemovalOpacity));
            }
        }
    }

    /// <summary>
    /// TranslateY transform: -14px (hidden above) → 0 (visible at top)
    /// Parsed once and cached — avoids string parsing on every transform binding evaluation.
    /// </summary>
    private static readonly TransformOperations HiddenTransform =
        TransformOperations.Parse("translateY(-14px)");
    private static readonly TransformOperations ShownTransform =
        TransformOperations.Parse("translateY(0px)");

    public TransformOperations TransformOps
    {
        get
        {
            if (!IsShown || IsRemoving)
                return HiddenTransform;
            return ShownTransform;
        }
    }

    /// <summary>
    /// Opacity for removal animation (0 when being removed)
    /// </summary>
    public double RemovalOpacity => (!IsRemoving && IsShown) ? 1 : 0;

    /// <summary>
    /// Creation timestamp
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
