/*
 * Holds one detector capture: an identifier, the capture time, the image size, the raw 16-bit
 * pixel array and a preview bitmap. All of them are set once in the constructor and exposed
 * through get-only properties.
 */
namespace BrameVan.Services.MainViewport;

using System.Windows.Media.Imaging;

/// <summary>
/// 探测器帧数据。
/// 包含原始像素数据 (ushort[]) 和预处理预览图 (BitmapSource)。
/// </summary>
public sealed class DetectorFrame
{
    /// <summary>
    /// 构造探测器帧。
    /// </summary>
    public DetectorFrame(long frameId, DateTime captureTime, int width, int height,
        ushort[] rawPixels, BitmapSource previewImage)
    {
        FrameId = frameId;
        CaptureTime = captureTime;
        Width = width;
        Height = height;
        // The array reference is stored as passed in. Nothing here checks that its length equals
        // width times height, or that it is non-null.
        RawPixels = rawPixels;
        PreviewImage = previewImage;
    }

    /// <summary>帧 ID。</summary>
    public long FrameId { get; }

    /// <summary>采集时间。</summary>
    public DateTime CaptureTime { get; }

    /// <summary>图像宽度。</summary>
    public int Width { get; }

    /// <summary>图像高度。</summary>
    public int Height { get; }

    /// <summary>原始 16 位像素数据。</summary>
    public ushort[] RawPixels { get; }

    /// <summary>预处理预览图。</summary>
    public BitmapSource PreviewImage { get; }
}
