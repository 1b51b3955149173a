/*
 * Code-behind for a user control whose layout comes entirely from its paired XAML markup; the
 * constructor loads that markup and adds no behavior of its own.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalriRia.Models;

namespace TalriRia.Views.Sites.Groups
{
    public partial class Group02 : UserControl
    {
        public Group02()
        {
            // Builds the controls declared in the XAML; named elements are not available before
            // this call returns.
            InitializeComponent();
        }
    }
}
