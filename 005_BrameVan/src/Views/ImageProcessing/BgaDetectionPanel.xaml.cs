/*
 * Opens a BGA detection window whose view model is built with a viewport service resolved from the
 * Prism container, which may be null if no container is set. Once the window is loaded, it
 * searches the owner's visual tree for the first PolygonRoiCanvas and passes it to the view model.
 * This happens only when Owner is a MainWindow. On close, it calls RestoreContextMenu on the view
 * model.
 */
using System.Windows;
using XP.ImageProcessing.RoiControl.Controls;
using BrameVan.Services.MainViewport;
using BrameVan.ViewModels.ImageProcessing;
using Prism.Ioc;

namespace BrameVan.Views.ImageProcessing
{
    public partial class BgaDetectionPanel : Window
    {
        public BgaDetectionPanel()
        {
            InitializeComponent();
            var viewportService = ContainerLocator.Current?.Resolve<IMainViewportService>();
            DataContext = new BgaDetectionViewModel(viewportService);

            Loaded += (s, e) =>
            {
                if (Owner is MainWindow mw)
                {
                    var canvas = FindChild<PolygonRoiCanvas>(mw);
                    if (DataContext is BgaDetectionViewModel vm) vm.SetCanvas(canvas);
                }
            };

            Closed += (s, e) =>
            {
                if (DataContext is BgaDetectionViewModel vm)
                {
                    vm.RestoreContextMenu();
                }
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Depth-first search: each child is tested, then its descendants, before moving to the
        /// next sibling; null when nothing matches.
        /// </summary>
        private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var result = FindChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
