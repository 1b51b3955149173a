/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
namespace TalriRia.Views
{
    public partial class AvatarCropSheetView : UserControl
    {
        public AvatarCropSheetView()
        {
            InitializeComponent();
        }
    }
}
