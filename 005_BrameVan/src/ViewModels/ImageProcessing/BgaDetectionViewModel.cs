/*
 * Drives a measurement panel over the main viewport's ROI canvas. SetCanvas stores the canvas,
 * hides its context menu and switches it to the measure mode given at construction, BGA void by
 * default. It also subscribes to completed measurements, whose percentage and count become Result.
 * RestoreContextMenu undoes each of these steps and forgets the canvas.
 */
using System.Windows.Controls;
using Prism.Mvvm;
using XP.ImageProcessing.RoiControl.Controls;
using BrameVan.Services.MainViewport;

namespace BrameVan.ViewModels.ImageProcessing
{
    /// <summary>
    /// BGA 空隙检测面板：把主视口画布切到空隙测量模式并显示结果，关闭时恢复画布
    /// BGA void panel: puts the viewport canvas into its void mode, shows each result, and restores the canvas on close
    /// </summary>
    public class BgaDetectionViewModel : BindableBase
    {
        private readonly IMainViewportService? _viewportService;
        private readonly MeasureMode _mode;
        private PolygonRoiCanvas? _canvas;
        /// <summary>
        /// Holds the canvas's own menu while measuring, so that RestoreContextMenu can put it back.
        /// </summary>
        private ContextMenu? _savedContextMenu;
        private string _result = "在主视口中拖出矩形区域 | Drag a rectangle on the main viewport";

        public BgaDetectionViewModel(IMainViewportService? viewportService, MeasureMode mode = MeasureMode.BgaVoid)
        {
            _viewportService = viewportService;
            _mode = mode;
        }

        public string ImageInfo => _viewportService?.CurrentDisplayInfo ?? string.Empty;
        public string Result { get => _result; private set => SetProperty(ref _result, value); }

        public void SetCanvas(PolygonRoiCanvas? canvas)
        {
            if (canvas == null) return;
            // Pair each call with RestoreContextMenu before attaching again. A second call would
            // save the already cleared menu and subscribe a second handler.
            _canvas = canvas;
            // 测量时右键不弹菜单 | No context menu while measuring
            _savedContextMenu = canvas.ContextMenu;
            canvas.ContextMenu = null;
            canvas.CurrentMeasureMode = _mode;
            canvas.MeasureCompleted += OnMeasureCompleted;
            // ImageInfo is read from the viewport service, so a change is raised by hand once a
            // canvas is attached.
            RaisePropertyChanged(nameof(ImageInfo));
        }

        public void RestoreContextMenu()
        {
            // Without a prior SetCanvas there is nothing to undo.
            if (_canvas == null) return;
            _canvas.MeasureCompleted -= OnMeasureCompleted;
            _canvas.CurrentMeasureMode = MeasureMode.None;
            _canvas.ContextMenu = _savedContextMenu;
            _canvas = null;
        }

        /// <summary>
        /// Distance carries the void percentage here. For example, 12.345 with a count of 4 shows
        /// as 12.3% (#4).
        /// </summary>
        private void OnMeasureCompleted(object? sender, MeasureCompletedEventArgs e)
            => Result = $"空隙率 | Void share: {e.Distance:F1}%  (#{e.TotalCount})";
    }
}
