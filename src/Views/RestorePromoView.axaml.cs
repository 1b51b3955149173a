/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalriRia.Controls;

namespace TalriRia.Views
{
    public partial class RestorePromoView : UserControl
    {
        public RestorePromoView()
        {
            // Builds the control tree from the paired .axaml markup.
            InitializeComponent();
        }
    }
}
