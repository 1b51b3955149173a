using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.ViewModels;

/// <summary>The routing tab's page: which group of its rows is shown.</summary>
public partial class SitesViewModel : ViewModelBase
{
    [ObservableProperty] private int _currentGroup = 1;
}
