// Stand-in for the product's camera library (XP.Camera), which is not in this repository. The
// simulated camera opens without hardware, keeps exposure, gain, size and pixel format, and, while
// grabbing, answers each software trigger with one generated frame (a moving gradient) of the set
// width, height and pixel format, raised as ImageGrabbed on a background thread.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace XP.Camera
{
    public class CameraInfo
    {
        public string ModelName { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
    }

    public class ImageGrabbedEventArgs : EventArgs
    {
        public byte[] PixelData { get; init; } = Array.Empty<byte>();
        public int Width { get; init; }
        public int Height { get; init; }
        public string PixelFormat { get; init; } = "Mono8";
    }

    public class GrabErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; init; }
        public string ErrorDescription { get; init; } = string.Empty;
    }

    public interface ICameraController : IDisposable
    {
        bool IsConnected { get; }
        bool IsGrabbing { get; }
        event EventHandler<ImageGrabbedEventArgs>? ImageGrabbed;
        event EventHandler<GrabErrorEventArgs>? GrabError;
        event EventHandler? ConnectionLost;
        CameraInfo Open();
        void Close();
        void StartGrabbing();
        void StopGrabbing();
        void ExecuteSoftwareTrigger();
        double GetExposureTime();
        void SetExposureTime(double microseconds);
        double GetGain();
        void SetGain(double value);
        int GetWidth();
        void SetWidth(int value);
        int GetHeight();
        void SetHeight(int value);
        string GetPixelFormat();
        void SetPixelFormat(string format);
    }

    /// <summary>Turns camera pixels into a frozen bitmap (Mono8 → Gray8, BGR8 → Bgr24, BGRA8 → Bgra32).</summary>
    public static class PixelConverter
    {
        public static BitmapSource ToBitmapSource(byte[] data, int width, int height, string pixelFormat)
        {
            var (format, bytesPerPixel) = pixelFormat switch
            {
                "Mono8" => (PixelFormats.Gray8, 1),
                "BGR8" => (PixelFormats.Bgr24, 3),
                "BGRA8" => (PixelFormats.Bgra32, 4),
                _ => throw new ArgumentException($"Unsupported pixel format {pixelFormat}.", nameof(pixelFormat))
            };
            var bitmap = BitmapSource.Create(width, height, 96, 96, format, null, data, width * bytesPerPixel);
            bitmap.Freeze();
            return bitmap;
        }
    }

    public class SimulatedCameraController : ICameraController
    {
        public static readonly IReadOnlyList<string> PixelFormatNames = new[] { "Mono8", "BGR8", "BGRA8" };
        private double _exposure = 10000, _gain = 1;
        private int _width = 640, _height = 480, _frame;
        private string _pixelFormat = "Mono8";

        public bool IsConnected { get; private set; }
        public bool IsGrabbing { get; private set; }
        public event EventHandler<ImageGrabbedEventArgs>? ImageGrabbed;
        public event EventHandler<GrabErrorEventArgs>? GrabError;
        public event EventHandler? ConnectionLost;

        public CameraInfo Open()
        {
            IsConnected = true;
            return new CameraInfo { ModelName = "Simulated camera", SerialNumber = "SIM-0001" };
        }

        public void Close()
        {
            IsGrabbing = false;
            IsConnected = false;
        }

        public void StartGrabbing()
        {
            Connected();
            IsGrabbing = true;
        }

        public void StopGrabbing() => IsGrabbing = false;

        /// <summary>Delivers one frame of the current settings, on a background thread.</summary>
        public void ExecuteSoftwareTrigger()
        {
            if (!IsGrabbing) throw new InvalidOperationException("The camera is not grabbing.");
            int width = _width, height = _height, frame = Interlocked.Increment(ref _frame);
            var format = _pixelFormat;
            var bytesPerPixel = format switch { "BGR8" => 3, "BGRA8" => 4, _ => 1 };
            Task.Run(() =>
            {
                var data = new byte[width * height * bytesPerPixel];
                var level = Math.Min(1.0, _exposure / 10000 * _gain);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        for (int c = 0; c < bytesPerPixel; c++)
                            data[(y * width + x) * bytesPerPixel + c] = c == 3 ? (byte)255 : (byte)(((x + y + frame * 4) % 256) * level);
                ImageGrabbed?.Invoke(this, new ImageGrabbedEventArgs { PixelData = data, Width = width, Height = height, PixelFormat = format });
            });
        }

        public double GetExposureTime() => _exposure;
        public void SetExposureTime(double microseconds) => _exposure = Positive(microseconds, nameof(microseconds));
        public double GetGain() => _gain;
        public void SetGain(double value) => _gain = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
        public int GetWidth() => _width;
        public void SetWidth(int value) => _width = (int)Positive(value, nameof(value));
        public int GetHeight() => _height;
        public void SetHeight(int value) => _height = (int)Positive(value, nameof(value));
        public string GetPixelFormat() => _pixelFormat;

        public void SetPixelFormat(string format)
            => _pixelFormat = PixelFormatNames.Contains(format) ? format : throw new ArgumentException($"Unsupported pixel format {format}.", nameof(format));

        public void Dispose() => Close();

        private void Connected()
        {
            if (!IsConnected) throw new InvalidOperationException("The camera is not open.");
        }

        private static double Positive(double value, string name) => value > 0 ? value : throw new ArgumentOutOfRangeException(name);
    }
}
