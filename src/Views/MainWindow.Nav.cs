using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalriRia.ViewModels;

namespace TalriRia.Views;

/// <summary>
/// Lays out the tab bar from the view model: three or four equal columns (the routing tab may be
/// hidden) and the indicator pill under the current tab, or under the pointer while dragged.
/// </summary>
public partial class MainWindow
{
    private MainViewModel? _navVm;

    private void OnNavBarLoaded(object? sender, RoutedEventArgs e)
    {
        DataContextChanged += (_, _) => WatchNavVm();
        WatchNavVm();
    }

    private void WatchNavVm()
    {
        if (_navVm != null) _navVm.PropertyChanged -= OnNavVmPropertyChanged;
        _navVm = DataContext as MainViewModel;
        if (_navVm != null) _navVm.PropertyChanged += OnNavVmPropertyChanged;
        LayoutNavBar();
    }

    private void OnNavVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsModesTabVisible) or nameof(MainViewModel.CurrentPage)
            or nameof(MainViewModel.NavDragX))
            LayoutNavBar();
    }

    private void OnNavBarSizeChanged(object? sender, SizeChangedEventArgs e) => LayoutNavBar();

    private void LayoutNavBar()
    {
        if (_navVm is not { } vm || this.FindControl<Grid>("NavBar") is not { } grid) return;
        int columns = NavColumns(vm);
        if (grid.ColumnDefinitions.Count != columns)
            grid.ColumnDefinitions = new ColumnDefinitions(columns == 4 ? "*,*,*,*" : "*,*,*");
        Grid.SetColumn(NavTab2, columns - 2);
        Grid.SetColumn(NavTab3, columns - 1);
        double seg = grid.Bounds.Width / columns;
        if (seg <= 0 || this.FindControl<Border>("NavIndicatorPillHost") is not { } host) return;
        host.Width = seg;
        if (host.RenderTransform is TranslateTransform t) t.X = vm.NavDragX ?? vm.NavIndex * seg;
    }
}
