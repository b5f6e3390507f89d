/*
 * Gives a camera-image panel its view model and records where the user double-clicks on the image.
 * The view model is taken from a DataContext already set from outside; otherwise it is resolved
 * from the bootstrapper's container and made the DataContext. A double-click on the camera image
 * turns the click position into image pixel coordinates and writes them to the view model as text.
 * Nothing happens while no view model is known or while the placeholder image is shown.
 */
using Prism.Ioc;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class NavigationPropertyPanelView : UserControl
    {
        /// <summary>
        /// Stays null when neither a DataContext nor the bootstrapper supplies a view model, and
        /// the double-click handler then returns at once.
        /// </summary>
        private NavigationPropertyPanelViewModel? _viewModel;

        public NavigationPropertyPanelView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A view model set from outside wins, and the double-click handler uses it.
            if (DataContext is NavigationPropertyPanelViewModel given)
            {
                _viewModel = given;
                return;
            }

            // App 模式：直接 Prism 容器解析
            if (AppBootstrapper.Instance is { } bootstrapper)
            {
                _viewModel = bootstrapper.Container.Resolve<NavigationPropertyPanelViewModel>();
                DataContext = _viewModel;
            }
        }

        private void ImgCamera_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 双击：记录点击位置的图像像素坐标
            if (e.ClickCount == 2)
            {
                // The placeholder shown without a camera frame is not an image to measure.
                if (_viewModel?.CameraImageSource == null || _viewModel.CameraImageSource == _viewModel.DefaultImageSource) return;

                var img = (Image)sender;
                var pos = e.GetPosition(img);
                // Scales from displayed size to source pixels: a click at X 100 on an image shown
                // 400 wide with PixelWidth 1600 gives 100 / 400 * 1600 = 400.
                int imageX = (int)(pos.X / img.ActualWidth * _viewModel.CameraImageSource.PixelWidth);
                int imageY = (int)(pos.Y / img.ActualHeight * _viewModel.CameraImageSource.PixelHeight);

                // A click exactly on the far edge gives X equal to PixelWidth, so it is dropped
                // here, like any other result outside the image.
                if (imageX >= 0 && imageX < _viewModel.CameraImageSource.PixelWidth &&
                    imageY >= 0 && imageY < _viewModel.CameraImageSource.PixelHeight)
                {
                    _viewModel.CameraPixelCoord = $"X: {imageX}, Y: {imageY}";
                }
            }
        }
    }
}
