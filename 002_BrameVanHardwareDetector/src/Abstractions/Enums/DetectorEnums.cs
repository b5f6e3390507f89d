namespace BrameVan.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 探测器状态 | Detector status
    /// </summary>
    public enum DetectorStatus
    {
        Uninitialized = 0,
        Initializing,
        Ready,
        Acquiring,
        Correcting,
        Error,
        /// <summary>未连接（由上层判断链路时使用）| Not linked</summary>
        NotLinked
    }

    /// <summary>
    /// 探测器类型（名称即配置值）| Detector type (the names are the config values)
    /// </summary>
    public enum DetectorType
    {
        Varex,
        IRay,
        Hamamatsu
    }

    /// <summary>
    /// Binning 模式，数值即 SDK 代码 | Binning mode; the values are the SDK codes
    /// </summary>
    public enum BinningMode
    {
        Bin1x1 = 1,
        Bin2x2 = 2,
        Bin4x4 = 3
    }

    /// <summary>
    /// 增益模式，数值即 SDK 代码 | Gain mode; the values are the SDK codes
    /// </summary>
    public enum GainMode
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    /// <summary>
    /// 采集模式 | Acquisition mode
    /// </summary>
    public enum AcquisitionMode
    {
        Continuous,
        SingleFrame
    }

    /// <summary>
    /// 校正类型 | Correction type
    /// </summary>
    public enum CorrectionType
    {
        Dark,
        Gain,
        BadPixel,
        Auto
    }
}
