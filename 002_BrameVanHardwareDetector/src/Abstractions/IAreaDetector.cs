/*
 * Contract for area detectors. A common interface covers status, identity, initialisation,
 * acquisition and corrections, and each async operation reports through a DetectorResult. Two
 * vendor interfaces extend it with settings only those models offer. The detector settings view
 * model casts to IVarexDetector to reach them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 面阵探测器接口 | Area detector
    /// </summary>
    public interface IAreaDetector : IDisposable
    {
        DetectorStatus Status { get; }
        DetectorType Type { get; }
        DetectorInfo GetInfo();
        Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The settings view model passes its CorrectionFrames value, 10 by default, to the
        /// corrections that take a frame count; bad-pixel correction takes none.
        /// </summary>
        Task<DetectorResult> DarkCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);
        Task<DetectorResult> GainCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);
        Task<DetectorResult> AutoCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);
        Task<DetectorResult> BadPixelCorrectionAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Varex 探测器专有设置 | Varex-specific settings
    /// </summary>
    public interface IVarexDetector : IAreaDetector
    {
        /// <summary>
        /// BinningMode and GainMode values are the SDK codes, so Bin4x4 is sent as 3, not 4.
        /// </summary>
        Task<DetectorResult> SetBinningModeAsync(BinningMode mode);
        BinningMode GetBinningMode();
        Task<DetectorResult> SetGainModeAsync(GainMode mode);
        GainMode GetGainMode();
        /// <summary>
        /// Exposure is given in whole milliseconds, the same unit as
        /// ImageCapturedEventArgs.ExposureTime.
        /// </summary>
        Task<DetectorResult> SetExposureTimeAsync(uint milliseconds);
        uint GetExposureTime();
        Task<DetectorResult> SetROIAsync(uint x, uint y, uint width, uint height);
        (uint x, uint y, uint width, uint height) GetROI();
    }

    /// <summary>
    /// iRay 探测器专有设置 | iRay-specific settings
    /// </summary>
    public interface IIRayDetector : IAreaDetector
    {
        Task<DetectorResult> SetAcquisitionModeAsync(AcquisitionMode mode);
        AcquisitionMode GetAcquisitionMode();
        Task<DetectorResult> SetGainAsync(double gain);
        double GetGain();
    }
}
