using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.ViewModels;

/// <summary>
/// Represents a base view model. Provides property change notifications and
/// other common functionality (via CommunityToolkit.Mvvm).
/// </summary>
public class ViewModelBase : ObservableObject { }
