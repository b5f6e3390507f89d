/*
 * Service-level facade over a detector: status and type, initialisation, start and stop of
 * acquisition, single frames, automatic correction, info, and the last error.
 */
using System.Threading;
using System.Threading.Tasks;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Services
{
    /// <summary>
    /// 探测器服务接口 | Detector service
    /// </summary>
    public interface IDetectorService
    {
        DetectorStatus Status { get; }
        DetectorType? Type { get; }
        Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Auto correction uses 10 frames unless told otherwise, the same default as the settings
        /// view model's CorrectionFrames.
        /// </summary>
        Task<DetectorResult> AutoCorrectionAsync(int frameCount = 10, CancellationToken cancellationToken = default);
        DetectorInfo GetInfo();
        DetectorResult GetLastError();
    }
}
