using System;
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 图像采集事件参数：ImageData 为 Width × Height 个 16 位像素
    /// Image captured: ImageData holds Width × Height 16-bit pixels
    /// </summary>
    public class ImageCapturedEventArgs
    {
        public short[] ImageData { get; set; } = Array.Empty<short>();
        public uint Width { get; set; }
        public uint Height { get; set; }
        public int FrameNumber { get; set; }
        public DateTime CaptureTime { get; set; }
        /// <summary>曝光时间（ms）| Exposure time (ms)</summary>
        public uint ExposureTime { get; set; }
        public string SavePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// 校正完成事件参数 | Correction completed event arguments
    /// </summary>
    public class CorrectionCompletedEventArgs
    {
        public CorrectionCompletedEventArgs(CorrectionType type, DetectorResult result)
        {
            Type = type;
            Result = result;
        }

        public CorrectionType Type { get; }
        public DetectorResult Result { get; }
    }
}
