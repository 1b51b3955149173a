/*
 * Adds a private three-value hero phase enum to the partial onboarding overlay control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalriRia.Services;

namespace TalriRia.Views;

public partial class OnboardingOverlay : UserControl
{
    /// <summary>
    /// Off is the first member, so it is the enum's default value.
    /// </summary>
    private enum HeroPhase
    {
        Off,
        Connecting,
        On
    }
}
