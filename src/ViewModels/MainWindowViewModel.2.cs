/*
 * Defines the main window view model, which exposes one fixed greeting string.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.ViewModels;

public class MainWindowViewModel : ViewModelBase
{

    /// <summary>
    /// Get-only with an initializer, so it never changes or raises change notifications.
    /// </summary>
    public string Greeting { get; } = "Welcome to Avalonia!";
}
