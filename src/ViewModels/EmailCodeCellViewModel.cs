using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriRia.ViewModels;

/// <summary>
/// Одна ячейка ввода кода подтверждения: введённая цифра, признаки
/// активной ячейки и ошибки, а также размеры ячейки и шрифта.
/// </summary>
public sealed partial class EmailCodeCellViewModel : ObservableObject
{
    [ObservableProperty] private string _digit = "";
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isError;
    /// <summary>
    /// The slot is 12 wider than the cell (72 against 60), which leaves room around each cell.
    /// </summary>
    [ObservableProperty] private double _slotWidth = 72;
    [ObservableProperty] private double _width = 60;
    [ObservableProperty] private double _height = 68;
    [ObservableProperty] private double _fontSize = 30;
}
