/*
 * Builds the widget window from its markup and routes a tap on its panel to an app-wide call that
 * raises the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;

namespace TalriRia.Views
{
    public partial class DesktopWidgetWindow : Window
    {
        public DesktopWidgetWindow()
        {
            // Loads the markup that creates SpoofPanel, so it must run before the handler is
            // attached.
            InitializeComponent();

            // Клик по виджету возвращает окно TalriRia на передний план.
            SpoofPanel.AddHandler(Gestures.TappedEvent, (_, _) => App.ActivateMainWindow());
        }
    }
}
