/*
 * Scrolls the service-check sheet back to the top each time the main view model reports it open,
 * following whichever MainViewModel is the current DataContext.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using TalriRia.ViewModels;

namespace TalriRia.Views
{
    public partial class ServiceCheckSheetView : UserControl
    {
        MainViewModel? _vm;

        public ServiceCheckSheetView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                // Detaching from the previous view model first keeps a replaced model from still
                // calling this handler.
                if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm = DataContext as MainViewModel;
                if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
            };
        }

        void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only this property matters, and closing the sheet leaves the offset untouched.
            if (e.PropertyName == nameof(MainViewModel.IsSheetServiceCheck))
            {
                // Эталон: entry.scrollTop=0 при каждом открытии шита (и в первый раз).
                if (_vm?.IsSheetServiceCheck == true)
                    ServiceCheckScroll.Offset = new Vector(0, 0);
            }
        }
    }
}
