// Stand-in for the product's ROI canvas (XP.ImageProcessing.RoiControl), which is not in this
// repository. It shows an image on a zoomable canvas named "mainCanvas", reports the cursor
// position and grey value, draws a crosshair, and measures by clicks: point–point distance (two
// clicks), point–line distance (two clicks for the line, one for the point), angle (three clicks,
// the vertex second), and, by dragging a rectangle, the fill rate, BGA void and bubble void as the
// share of pixels in the rectangle brighter than the rectangle's mean grey. The arithmetic is in
// MeasureMath so it can be read on its own.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using XP.ImageProcessing.RoiControl.Models;

namespace XP.ImageProcessing.RoiControl.Models
{
    /// <summary>A rectangular region drawn on the canvas, and the value measured in it.</summary>
    public class RoiItem
    {
        public Rect Bounds { get; init; }
        public string MeasureType { get; init; } = string.Empty;
        public double Value { get; init; }
    }
}

namespace XP.ImageProcessing.RoiControl.Controls
{
    public enum MeasureMode { None, PointDistance, PointLine, Angle, FillRate, BgaVoid, BubbleVoid }

    public class MeasureCompletedEventArgs : EventArgs
    {
        public string MeasureType { get; init; } = string.Empty;
        /// <summary>Pixels for distances, degrees for angles, percent for fill and void shares.</summary>
        public double Distance { get; init; }
        public int TotalCount { get; init; }
    }

    public class MeasureStatusEventArgs : EventArgs
    {
        public MeasureStatusEventArgs(string message) => Message = message;
        public string Message { get; }
    }

    /// <summary>The measurements, on image pixel coordinates.</summary>
    public static class MeasureMath
    {
        public static double Distance(Point a, Point b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        /// <summary>Distance from p to the line through a and b: |(b − a) × (p − a)| / |b − a|.</summary>
        public static double PointToLine(Point a, Point b, Point p)
        {
            var length = Distance(a, b);
            return length == 0 ? Distance(a, p) : Math.Abs((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X)) / length;
        }

        /// <summary>Angle at the vertex between the rays to a and c, in degrees (0–180).</summary>
        public static double Angle(Point a, Point vertex, Point c)
        {
            var angle = Math.Atan2(c.Y - vertex.Y, c.X - vertex.X) - Math.Atan2(a.Y - vertex.Y, a.X - vertex.X);
            var degrees = Math.Abs(angle * 180 / Math.PI);
            return degrees > 180 ? 360 - degrees : degrees;
        }

        /// <summary>Percent of the pixels in the rectangle brighter than the rectangle's mean grey.</summary>
        public static double BrighterThanMeanShare(byte[] gray, int width, int x0, int y0, int x1, int y1)
        {
            long sum = 0, count = 0, brighter = 0;
            for (int y = y0; y < y1; y++) for (int x = x0; x < x1; x++) { sum += gray[y * width + x]; count++; }
            if (count == 0) return 0;
            double mean = (double)sum / count;
            for (int y = y0; y < y1; y++) for (int x = x0; x < x1; x++) if (gray[y * width + x] > mean) brighter++;
            return 100.0 * brighter / count;
        }
    }

    public class PolygonRoiCanvas : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource),
            typeof(PolygonRoiCanvas), new PropertyMetadata(null, (d, e) => ((PolygonRoiCanvas)d).OnImageChanged()));
        public static readonly DependencyProperty ZoomScaleProperty = DependencyProperty.Register(nameof(ZoomScale), typeof(double),
            typeof(PolygonRoiCanvas), new PropertyMetadata(1.0, (d, e) => ((PolygonRoiCanvas)d)._zoom.ScaleX = ((PolygonRoiCanvas)d)._zoom.ScaleY = (double)e.NewValue));
        public static readonly DependencyProperty ShowCrosshairProperty = DependencyProperty.Register(nameof(ShowCrosshair), typeof(bool),
            typeof(PolygonRoiCanvas), new PropertyMetadata(false, (d, e) => ((PolygonRoiCanvas)d).DrawCrosshair()));
        public static readonly DependencyProperty CursorInfoProperty = DependencyProperty.Register(nameof(CursorInfo), typeof(string),
            typeof(PolygonRoiCanvas), new PropertyMetadata(string.Empty));

        private readonly Canvas _canvas = new() { Name = "mainCanvas", ClipToBounds = true };
        private readonly Image _image = new() { Stretch = Stretch.None };
        private readonly ScaleTransform _zoom = new(1, 1);
        private readonly List<Point> _points = new();
        private readonly List<UIElement> _overlays = new();
        private readonly List<UIElement> _crosshair = new();
        private Point? _dragStart;
        private Rectangle? _dragBox;
        private byte[] _gray = Array.Empty<byte>();
        private int _width, _height, _count;
        private MeasureMode _mode;

        public PolygonRoiCanvas()
        {
            _canvas.Children.Add(_image);
            _canvas.LayoutTransform = _zoom;
            _canvas.Background = Brushes.Black;
            Content = new ScrollViewer { Content = _canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _canvas.MouseMove += OnMouseMove;
            _canvas.MouseLeftButtonDown += OnLeftDown;
            _canvas.MouseLeftButtonUp += OnLeftUp;
            _canvas.MouseRightButtonDown += OnRightDown;
        }

        public event EventHandler<MeasureCompletedEventArgs>? MeasureCompleted;
        public event EventHandler<MeasureStatusEventArgs>? MeasureStatusChanged;

        public ImageSource? ImageSource { get => (ImageSource?)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
        public double ZoomScale { get => (double)GetValue(ZoomScaleProperty); set => SetValue(ZoomScaleProperty, value); }
        public bool ShowCrosshair { get => (bool)GetValue(ShowCrosshairProperty); set => SetValue(ShowCrosshairProperty, value); }
        public string CursorInfo { get => (string)GetValue(CursorInfoProperty); set => SetValue(CursorInfoProperty, value); }
        /// <summary>Set when a right click was used by a measurement, so the host skips its context menu once.</summary>
        public bool SuppressContextMenu { get; set; }
        public ObservableCollection<RoiItem> ROIItems { get; } = new();
        public RoiItem? SelectedROI { get; set; }

        public MeasureMode CurrentMeasureMode
        {
            get => _mode;
            set
            {
                _mode = value;
                CancelPending();
                MeasureStatusChanged?.Invoke(this, new MeasureStatusEventArgs(value switch
                {
                    MeasureMode.PointDistance => "点点距：点击两个点 | Click two points",
                    MeasureMode.PointLine => "点线距：点击直线两点，再点击测量点 | Click the line's two points, then the point",
                    MeasureMode.Angle => "角度：依次点击端点、顶点、端点 | Click an end, the vertex, the other end",
                    MeasureMode.None => "测量已结束 | Measuring off",
                    _ => "拖出矩形区域 | Drag a rectangle"
                }));
            }
        }

        public void ResetView() => ZoomScale = 1.0;

        public void ClearMeasurements()
        {
            CancelPending();
            foreach (var overlay in _overlays) _canvas.Children.Remove(overlay);
            _overlays.Clear();
            _count = 0;
        }

        private void OnImageChanged()
        {
            _image.Source = ImageSource;
            _gray = Array.Empty<byte>();
            _width = _height = 0;
            if (ImageSource is BitmapSource bitmap)
            {
                var gray = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
                _width = gray.PixelWidth;
                _height = gray.PixelHeight;
                _gray = new byte[_width * _height];
                gray.CopyPixels(_gray, _width, 0);
                _canvas.Width = _width;
                _canvas.Height = _height;
            }
            DrawCrosshair();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(_canvas);
            int x = (int)p.X, y = (int)p.Y;
            if (x >= 0 && y >= 0 && x < _width && y < _height)
                CursorInfo = $"X: {x}  Y: {y}  灰度: {_gray[y * _width + x]}";
            if (_dragStart is { } start && _dragBox != null)
            {
                var rect = new Rect(start, p);
                Canvas.SetLeft(_dragBox, rect.X);
                Canvas.SetTop(_dragBox, rect.Y);
                _dragBox.Width = rect.Width;
                _dragBox.Height = rect.Height;
            }
        }

        private void OnLeftDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(_canvas);
            switch (_mode)
            {
                case MeasureMode.None:
                    return;
                case MeasureMode.FillRate or MeasureMode.BgaVoid or MeasureMode.BubbleVoid:
                    _dragStart = p;
                    _dragBox = new Rectangle { Stroke = Brushes.Orange, StrokeThickness = 1 };
                    _canvas.Children.Add(_dragBox);
                    _canvas.CaptureMouse();
                    return;
            }
            _points.Add(p);
            AddOverlay(new Ellipse { Width = 5, Height = 5, Fill = Brushes.Lime }, p.X - 2.5, p.Y - 2.5);
            var needed = _mode == MeasureMode.PointDistance ? 2 : 3;
            if (_points.Count < needed) return;
            var (type, value) = _mode switch
            {
                MeasureMode.PointDistance => ("PointDistance", MeasureMath.Distance(_points[0], _points[1])),
                MeasureMode.PointLine => ("PointToLine", MeasureMath.PointToLine(_points[0], _points[1], _points[2])),
                _ => ("Angle", MeasureMath.Angle(_points[0], _points[1], _points[2]))
            };
            for (int i = 1; i < _points.Count; i++)
                AddOverlay(new Line { X1 = _points[i - 1].X, Y1 = _points[i - 1].Y, X2 = _points[i].X, Y2 = _points[i].Y, Stroke = Brushes.Lime }, 0, 0);
            _points.Clear();
            Complete(type, value, null);
        }

        private void OnLeftUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragStart is not { } start || _dragBox == null) return;
            _canvas.ReleaseMouseCapture();
            var rect = Rect.Intersect(new Rect(start, e.GetPosition(_canvas)), new Rect(0, 0, _width, _height));
            _dragStart = null;
            _overlays.Add(_dragBox);
            _dragBox = null;
            if (rect.IsEmpty || rect.Width < 1 || rect.Height < 1) return;
            var share = MeasureMath.BrighterThanMeanShare(_gray, _width, (int)rect.X, (int)rect.Y, (int)rect.Right, (int)rect.Bottom);
            var type = _mode switch { MeasureMode.FillRate => "FillRate", MeasureMode.BgaVoid => "BgaVoid", _ => "BubbleVoid" };
            Complete(type, share, rect);
        }

        /// <summary>A right click while points are pending cancels them instead of opening the menu.</summary>
        private void OnRightDown(object sender, MouseButtonEventArgs e)
        {
            if (_points.Count == 0 && _dragStart == null) return;
            CancelPending();
            SuppressContextMenu = true;
        }

        private void Complete(string type, double value, Rect? bounds)
        {
            _count++;
            if (bounds is { } rect) ROIItems.Add(SelectedROI = new RoiItem { Bounds = rect, MeasureType = type, Value = value });
            MeasureCompleted?.Invoke(this, new MeasureCompletedEventArgs { MeasureType = type, Distance = value, TotalCount = _count });
        }

        private void CancelPending()
        {
            _points.Clear();
            if (_dragBox != null) _canvas.Children.Remove(_dragBox);
            _dragBox = null;
            _dragStart = null;
        }

        private void AddOverlay(Shape shape, double left, double top)
        {
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            _canvas.Children.Add(shape);
            _overlays.Add(shape);
        }

        private void DrawCrosshair()
        {
            foreach (var line in _crosshair) _canvas.Children.Remove(line);
            _crosshair.Clear();
            if (!ShowCrosshair || _width == 0) return;
            _crosshair.Add(new Line { X1 = 0, Y1 = _height / 2.0, X2 = _width, Y2 = _height / 2.0, Stroke = Brushes.Red });
            _crosshair.Add(new Line { X1 = _width / 2.0, Y1 = 0, X2 = _width / 2.0, Y2 = _height, Stroke = Brushes.Red });
            foreach (var line in _crosshair) _canvas.Children.Add(line);
        }
    }
}
