/*
 * Code-behind for the image viewport. It attaches a context menu of zoom, save and clear actions
 * to the ROI canvas, and turns canvas measurement events into status-bar text on the main view
 * model. It also follows crosshair and measurement-tool events from the Prism event aggregator.
 * The main view model is resolved lazily and cached, and status and cursor text are dropped
 * whenever it cannot be resolved. Images are saved either from the view model's bitmap or by
 * rendering the inner canvas named mainCanvas.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using XP.ImageProcessing.RoiControl.Controls;
using XP.ImageProcessing.RoiControl.Models;
using XP.ImageProcessing.Core;
using BrameVan.Events;
using BrameVan.ViewModels;
using Prism.Events;
using Prism.Ioc;

namespace BrameVan.Views
{
    public partial class ViewportPanelView : UserControl
    {
        private MainViewModel? _mainVm;

        /// <summary>
        /// A failed resolve is swallowed and leaves the field null, so the next call tries again.
        /// </summary>
        private MainViewModel? GetMainVm()
        {
            if (_mainVm == null)
            {
                try { _mainVm = ContainerLocator.Current?.Resolve<MainViewModel>(); } catch { }
            }
            return _mainVm;
        }

        private void SetStatus(string msg)
        {
            var vm = GetMainVm();
            if (vm != null) vm.StatusMessage = msg;
        }

        public ViewportPanelView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            // Click handlers below are attached by index, so items 0, 1, 2, 4, 5 and 7 must remain
            // menu items in this order; indexes 3 and 6 are separators.
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "放大" });
            menu.Items.Add(new MenuItem { Header = "缩小" });
            menu.Items.Add(new MenuItem { Header = "适应窗口" });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "保存原始图像" });
            menu.Items.Add(new MenuItem { Header = "保存结果图像" });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "清除所有测量" });

            ((MenuItem)menu.Items[0]).Click += ZoomIn_Click;
            ((MenuItem)menu.Items[1]).Click += ZoomOut_Click;
            ((MenuItem)menu.Items[2]).Click += ResetView_Click;
            ((MenuItem)menu.Items[4]).Click += SaveOriginalImage_Click;
            ((MenuItem)menu.Items[5]).Click += SaveResultImage_Click;
            ((MenuItem)menu.Items[7]).Click += ClearAllMeasurements_Click;

            RoiCanvas.ContextMenu = menu;
            // When the canvas has set SuppressContextMenu, this one opening is cancelled and the
            // flag reset, so only a single opening is skipped.
            RoiCanvas.ContextMenuOpening += (s, e) =>
            {
                if (RoiCanvas.SuppressContextMenu)
                {
                    RoiCanvas.SuppressContextMenu = false;
                    e.Handled = true;
                }
            };

            // 测量完成时更新状态栏
            RoiCanvas.MeasureCompleted += (s, e) =>
            {
                if (e is MeasureCompletedEventArgs mArgs)
                {
                    var typeName = mArgs.MeasureType switch
                    {
                        "PointDistance" => "点点距",
                        "PointToLine" => "点线距",
                        "Angle" => "角度",
                        "FillRate" => "填锡率",
                        "BgaVoid" => "BGA空隙",
                        "BubbleVoid" => "气泡空隙",
                        _ => "点点距",
                    };
                    // Angles use two decimals with a degree sign, fill rate and both void types
                    // one decimal as a percent, and anything else two decimals in pixels; unknown
                    // types also get the point-distance label.
                    var valueDisplay = mArgs.MeasureType switch
                    {
                        "Angle" => $"{mArgs.Distance:F2}°",
                        "FillRate" => $"{mArgs.Distance:F1}%",
                        "BgaVoid" => $"{mArgs.Distance:F1}%",
                        "BubbleVoid" => $"{mArgs.Distance:F1}%",
                        _ => $"{mArgs.Distance:F2} px",
                    };
                    // For example, an Angle of 45.678 with 3 measurements gives "角度: 45.68° | 共 3
                    // 条测量".
                    SetStatus($"{typeName}: {valueDisplay} | 共 {mArgs.TotalCount} 条测量");
                }
            };

            RoiCanvas.MeasureStatusChanged += (s, e) =>
            {
                if (e is MeasureStatusEventArgs statusArgs)
                    SetStatus(statusArgs.Message);
            };

            // 订阅十字线和测量工具事件
            try
            {
                // Any failure while resolving or subscribing is swallowed, so the view still loads
                // without these events; both handlers are marshalled to the UI thread, where they
                // set canvas properties.
                var eventAggregator = ContainerLocator.Current?.Resolve<IEventAggregator>();

                eventAggregator?.GetEvent<ToggleCrosshairEvent>()
                    .Subscribe(() =>
                    {
                        RoiCanvas.ShowCrosshair = !RoiCanvas.ShowCrosshair;
                    }, ThreadOption.UIThread);

                eventAggregator?.GetEvent<MeasurementToolEvent>()
                    .Subscribe(mode =>
                    {
                        // Tool modes not listed here map to MeasureMode.None.
                        RoiCanvas.CurrentMeasureMode = mode switch
                        {
                            MeasurementToolMode.PointDistance => MeasureMode.PointDistance,
                            MeasurementToolMode.PointLineDistance => MeasureMode.PointLine,
                            MeasurementToolMode.Angle => MeasureMode.Angle,
                            MeasurementToolMode.ThroughHoleFillRate => MeasureMode.FillRate,
                            MeasurementToolMode.BgaVoid => MeasureMode.BgaVoid,
                            MeasurementToolMode.BubbleMeasure => MeasureMode.BubbleVoid,
                            _ => MeasureMode.None
                        };
                    }, ThreadOption.UIThread);
            }
            catch { }

            // 鼠标坐标转换完成后更新状态栏
            var cursorInfoDesc = DependencyPropertyDescriptor.FromProperty(
                PolygonRoiCanvas.CursorInfoProperty, typeof(PolygonRoiCanvas));
            // This early return skips only the cursor hookup, since that is the constructor's last
            // step.
            if (cursorInfoDesc == null) return;
            cursorInfoDesc.AddValueChanged(RoiCanvas, (s, e) =>
            {
                var vm = GetMainVm();
                if (vm != null) vm.CursorInfoText = RoiCanvas.CursorInfo;
            });
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so the
        /// view listens to at most one at a time.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnVmPropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnVmPropertyChanged;
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { }

        /// <summary>
        /// Each step multiplies or divides by 1.2 and clamps to 0.1–10.0; for example, 9.0 × 1.2 =
        /// 10.8 is capped at 10.0, and 0.11 / 1.2 ≈ 0.092 becomes 0.1.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) =>
            RoiCanvas.ZoomScale = Math.Min(RoiCanvas.ZoomScale * 1.2, 10.0);

        private void ZoomOut_Click(object sender, RoutedEventArgs e) =>
            RoiCanvas.ZoomScale = Math.Max(RoiCanvas.ZoomScale / 1.2, 0.1);

        private void ResetView_Click(object sender, RoutedEventArgs e) => RoiCanvas.ResetView();

        /// <summary>
        /// Measurement state in the view model is reset only when the DataContext is a
        /// ViewportPanelViewModel.
        /// </summary>
        private void ClearAllMeasurements_Click(object sender, RoutedEventArgs e)
        {
            RoiCanvas.ClearMeasurements();
            RoiCanvas.ROIItems?.Clear();
            RoiCanvas.SelectedROI = null;
            if (DataContext is ViewportPanelViewModel vm)
                vm.ResetMeasurementState();
            SetStatus("已清除所有测量");
        }

        private void SaveOriginalImage_Click(object sender, RoutedEventArgs e)
        {
            // Only a BitmapSource can be encoded; any other ImageSource, or none, shows the info
            // box instead.
            if (DataContext is ViewportPanelViewModel vm && vm.ImageSource is BitmapSource bitmap)
                SaveBitmapToFile(bitmap, "保存原始图像");
            else
                MessageBox.Show(
                    "No image available to save",
                    "Info",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SaveResultImage_Click(object sender, RoutedEventArgs e)
        {
            var mainCanvas = FindChildByName<Canvas>(RoiCanvas, "mainCanvas");
            if (mainCanvas == null)
            {
                MessageBox.Show(
                    "No image available to save",
                    "Info",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Sizes are truncated to whole pixels, and a zero width or height returns without a
            // message; at 96 DPI one device-independent unit equals one pixel.
            int w = (int)mainCanvas.ActualWidth, h = (int)mainCanvas.ActualHeight;
            if (w == 0 || h == 0) return;
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(mainCanvas);
            SaveBitmapToFile(rtb, "保存结果图像");
        }

        private static void SaveBitmapToFile(BitmapSource bitmap, string title)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = "PNG 图像|*.png|BMP 图像|*.bmp|JPEG 图像|*.jpg",
                DefaultExt = ".png"
            };
            if (dlg.ShowDialog() != true) return;

            // The extension is compared in lower case; anything other than .bmp, .jpg or .jpeg,
            // including .png, is saved as PNG.
            BitmapEncoder encoder = System.IO.Path.GetExtension(dlg.FileName).ToLower() switch
            {
                ".bmp" => new BmpBitmapEncoder(),
                ".jpg" or ".jpeg" => new JpegBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create overwrites an existing file, and the stream is disposed when the
            // method ends.
            using var fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create);
            encoder.Save(fs);
        }

        /// <summary>
        /// Depth-first search matching both type and Name; the first match in visit order wins,
        /// otherwise null.
        /// </summary>
        private static T? FindChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T fe && fe.Name == name) return fe;
                var found = FindChildByName<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
