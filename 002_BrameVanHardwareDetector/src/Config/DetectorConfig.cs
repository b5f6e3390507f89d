using System;
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Config
{
    /// <summary>
    /// 探测器配置基类
    /// </summary>
    public class DetectorConfig
    {
        /// <summary>
        /// 探测器类型
        /// </summary>
        public DetectorType Type { get; set; }

        /// <summary>
        /// IP 地址
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 存储路径
        /// </summary>
        public string SavePath { get; set; }

        /// <summary>
        /// 是否自动保存
        /// </summary>
        public bool AutoSave { get; set; }
    }

    /// <summary>
    /// IRay 探测器配置
    /// </summary>
    public class IRayDetectorConfig : DetectorConfig
    {
        /// <summary>
        /// 默认增益
        /// </summary>
        public double DefaultGain { get; set; } = 1.0;

        /// <summary>
        /// 采集模式
        /// </summary>
        public AcquisitionMode AcquisitionMode { get; set; } = AcquisitionMode.Continuous;
    }

    /// <summary>
    /// Varex 探测器配置
    /// </summary>
    public class VarexDetectorConfig : DetectorConfig
    {
        /// <summary>
        /// Binning 模式
        /// </summary>
        public BinningMode BinningMode { get; set; } = BinningMode.Bin1x1;

        /// <summary>
        /// 增益模式
        /// </summary>
        public GainMode GainMode { get; set; } = GainMode.Low;

        /// <summary>
        /// 曝光时间
        /// </summary>
        public uint ExposureTime { get; set; } = 100;
            /// <summary>
            /// X 偏移
            /// </summary>
            public uint RoiX { get; set; } = 0;
        /// <summary>
        /// Y 偏移
        /// </summary>
        public uint RoiY { get; set; } = 0;
        /// <summary>
        /// 宽度
        /// </summary>
        public uint RoiWidth { get; set; } = 0;
        /// <summary>
        /// 高度
        /// </summary>
        public uint RoiHeight { get; set; } = 0;

    }
}
