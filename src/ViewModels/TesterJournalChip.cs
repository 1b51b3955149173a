using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.ViewModels;

/// <summary>One filter chip of the tester journal page: a key of JournalFilter and its label.</summary>
public partial class TesterJournalChip : ViewModelBase
{
    public TesterJournalChip(string key, string title)
    {
        Key = key;
        Title = title;
    }

    public string Key { get; }
    public string Title { get; }

    [ObservableProperty] private bool _isSelected;
}
