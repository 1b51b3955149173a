using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TalriRia.ViewModels;

namespace TalriRia;

/// <summary>Builds the view for a view model by name: TalriRia.ViewModels.XViewModel → TalriRia.Views.XView.</summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
