/*
 * Plain settable description of a detector: its type, its model, serial and firmware strings
 * (empty by default), maximum width and height, pixel size and bit depth.
 */
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 探测器信息 | Detector information
    /// </summary>
    public class DetectorInfo
    {
        public DetectorType Type { get; set; }
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public uint MaxWidth { get; set; }
        public uint MaxHeight { get; set; }
        /// <summary>像素尺寸（μm）| Pixel size (μm)</summary>
        public double PixelSize { get; set; }
        public int BitDepth { get; set; }
    }
}
