namespace TalriRia.ViewModels;

/// <summary>A group of rows in the service check sheet, under its group's name (none for the ungrouped rows).</summary>
public class ServiceCheckSectionViewModel : ViewModelBase
{
    public ServiceCheckSectionViewModel(string? title, IReadOnlyList<ServiceCheckRowViewModel> rows)
    {
        Title = title ?? "";
        Rows = rows;
        for (var i = 0; i < rows.Count; i++) rows[i].SeparatorVisible = i > 0;
    }

    public string Title { get; }
    public bool ShowTitle => Title.Length > 0;
    public IReadOnlyList<ServiceCheckRowViewModel> Rows { get; }
}
