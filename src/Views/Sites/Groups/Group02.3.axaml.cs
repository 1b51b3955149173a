/*
 * Avalonia user control whose constructor loads the layout declared in its markup.
 */
using Avalonia.Controls;


namespace TalriRia.Views.Sites.Groups
{
    public partial class Group02 : UserControl
    {
        public Group02()
        {
            InitializeComponent();
        }
    }
}
