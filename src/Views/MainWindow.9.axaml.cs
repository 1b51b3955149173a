/*
 * Builds the main window's top banner and modal overlay, each of which shows or hides itself from
 * a flag on the data context it inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using TalriRia.Views.DesignLab;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildBannerHost()
        {
            var bannerHost = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 18, 0, 0),
                Child = new BannerLab()
            };
            // The flag sits on the wrapping Border, not on BannerLab, so hiding the banner also
            // drops the 18-unit top margin from layout.
            bannerHost.Bind(IsVisibleProperty, new Binding("IsBannerVisible"));
            return bannerHost;
        }

        private static Control BuildModalHost()
        {
            var modal = new ModalLab();
            // Unlike the banner, the modal gets no wrapper, so its binding sits directly on
            // ModalLab.
            modal.Bind(IsVisibleProperty, new Binding("IsModalVisible"));
            return modal;
        }
    }
}
