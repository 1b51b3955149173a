using System;

namespace TalriRia.ViewModels;

public class ResponsiveViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    // Properties for bindings
    public double WindowWidth
    {
        get => _windowWidth;
        set
        {
            // Check that there is no change in value to avoid performance spikes
            if (SetProperty(ref _windowWidth, value))
            {
                // Calculate and update screen size type and scale factor
                UpdateScreenSize();

                // Notify dependent properties
                OnWindowSizeChanged();
            }
        }
    }

    public double WindowHeight
    {
        get => _windowHeight;
        set
        {
            // Check that there is no change in value to avoid performance spikes
            if (SetProperty(ref _windowHeight, value))
            {
                // Notify dependent properties
                OnWindowSizeChanged();
            }
        }
    }

    public ScreenSize CurrentScreenSize
    {
        get => _currentScreenSize;
        private set => SetProperty(ref _currentScreenSize, value);
    }

    public double ScaleFactor => GetScaleFactor(WindowWidth);

    public bool IsCompact => CurrentScreenSize == ScreenSize.Compact;
    public bool IsMedium => CurrentScreenSize == ScreenSize.Medium;
    public bool IsLarge => CurrentScreenSize == ScreenSize.Large;
    public bool IsXLarge => CurrentScreenSize == ScreenSize.XLarge;

    // Fields
    private double _windowWidth = 1050; // Initial window width that is min necessary to display all contents (in order to avoid premature scaling that is caused by a small default window width)
    private double _windowHeight = 583; // Initial window height that is min necessary to display all contents

    private ScreenSize _currentScreenSize = ScreenSize.Large;

    public static double GetScaleFactor(double currentWidth)
    {

        if (currentWidth < 1000) // Compact scaling
        {
            return Math.Max(currentWidth / 1442, 0.5); // Min is 50% of original UI elements sizes for minimum screen widths
        }
        if (currentWidth < 1442) // Medium size scaling (linear growth)
        {
            return currentWidth / 1442; // For Medium size screens: ScaleFactor is linearly proportional to current window width, reaching the max of 1 (= 100% of original UI element size)
        }
        if (currentWidth < 2000) // Large size, no scaling up to max window width without scaling up
        {
            return 1;
        }
        // XLarge scaling, here UI elements size start to slowly increase
        return Math.Min(currentWidth / 2000, 1.3); // + 30% for width 2600 and above
    }

    public double GetScaledValue(double baseValue)
    {
        return baseValue * ScaleFactor;
    }

    private void UpdateScreenSize()
    {
        ScreenSize newSize;

        double currentWidth = WindowWidth;

        if (currentWidth < 1000)
        {
            newSize = ScreenSize.Compact;
        }
        else if (currentWidth < 1442)
        {
            newSize = ScreenSize.Medium;
        }
        else if (currentWidth < 2000)
        {
            newSize = ScreenSize.Large;
        }
        else
        {
            newSize = ScreenSize.XLarge;
        }

        if (newSize != CurrentScreenSize)
        {
            CurrentScreenSize = newSize;
            OnScreenSizeChanged();
        }
    }

    protected virtual void OnWindowSizeChanged()
    {
        OnPropertyChanged(nameof(ScaleFactor));
    }

    protected virtual void OnScreenSizeChanged()
    {
        OnPropertyChanged(nameof(IsCompact));
        OnPropertyChanged(nameof(IsMedium));
        OnPropertyChanged(nameof(IsLarge));
        OnPropertyChanged(nameof(IsXLarge));
    }
}
