/*
 * Holds the settings of one iRay flat-panel detector on top of the shared area-detector base,
 * which receives the event aggregator. The constructor takes the starting acquisition mode and
 * gain from the config. SetAcquisitionModeAsync and SetGainAsync store new values in fields, and
 * the matching getters read those same fields back. GetInfo returns a fixed description that is
 * built from constants, not from the config or the device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Config;

namespace BrameVan.Hardware.Detector.Implementations
{
    /// <summary>
    /// iRay 探测器占位符实现
    /// 提供基本的接口实现框架
    /// </summary>
    public class IRayDetector : AreaDetectorBase, IIRayDetector
    {
        /// <summary>
        /// The constructor rejects a null config, so this field is never null. Other members can
        /// use it without checking.
        /// </summary>
        private readonly IRayDetectorConfig _config;
        /// <summary>
        /// Starts as config.AcquisitionMode and is changed only by SetAcquisitionModeAsync, so
        /// GetAcquisitionMode returns the last mode set, or the config value if none was set.
        /// </summary>
        private AcquisitionMode _acquisitionMode;
        /// <summary>
        /// Starts as config.DefaultGain and is replaced as-is by SetGainAsync with no range check,
        /// so any double is stored, including negative values.
        /// </summary>
        private double _gain;

        public override DetectorType Type => DetectorType.IRay;

        /// <summary>
        /// Copies the mode and gain out of the config once. Later changes to the config object do
        /// not reach these fields.
        /// </summary>
        public IRayDetector(IRayDetectorConfig config, IEventAggregator eventAggregator)
            : base(eventAggregator)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _acquisitionMode = config.AcquisitionMode;
            _gain = config.DefaultGain;
        }

        protected override Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器初始化尚未实现 | iRay detector initialization not implemented yet");
        }

        protected override Task<DetectorResult> StartAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器启动采集尚未实现 | iRay detector start acquisition not implemented yet");
        }

        protected override Task<DetectorResult> StopAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器停止采集尚未实现 | iRay detector stop acquisition not implemented yet");
        }

        protected override Task<DetectorResult> AcquireSingleFrameInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器单帧采集尚未实现 | iRay detector single frame acquisition not implemented yet");
        }

        protected override Task<DetectorResult> DarkCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器暗场校正尚未实现 | iRay detector dark correction not implemented yet");
        }

        protected override Task<DetectorResult> GainCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器增益校正尚未实现 | iRay detector gain correction not implemented yet");
        }

        protected override Task<DetectorResult> AutoCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器自动校正尚未实现 | iRay detector auto correction not implemented yet");
        }

        protected override Task<DetectorResult> BadPixelCorrectionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器坏像素校正尚未实现 | iRay detector bad pixel correction not implemented yet");
        }

        /// <summary>
        /// Builds a new DetectorInfo on every call. Width, height and pixel size are zero and bit
        /// depth is 16, whatever the config holds.
        /// </summary>
        public override DetectorInfo GetInfo()
        {
            // 占位符实现：返回基本信息
            return new DetectorInfo
            {
                Type = DetectorType.IRay,
                Model = "iRay (待实现 | To be implemented)",
                SerialNumber = "N/A",
                FirmwareVersion = "N/A",
                MaxWidth = 0,
                MaxHeight = 0,
                PixelSize = 0,
                BitDepth = 16
            };
        }

        /// <summary>
        /// Returns an already completed task. The mode is stored at once and the result message
        /// embeds its name.
        /// </summary>
        public Task<DetectorResult> SetAcquisitionModeAsync(AcquisitionMode mode)
        {
            // 占位符实现：设置采集模式
            _acquisitionMode = mode;
            return Task.FromResult(DetectorResult.Success($"采集模式已设置为 {mode}（占位符实现）| Acquisition mode set to {mode} (placeholder implementation)"));
        }

        public AcquisitionMode GetAcquisitionMode()
        {
            // 占位符实现：获取采集模式
            return _acquisitionMode;
        }

        /// <summary>
        /// Stores the value directly. For example, SetGainAsync(2.5) followed by GetGain() returns
        /// 2.5.
        /// </summary>
        public Task<DetectorResult> SetGainAsync(double gain)
        {
            // 占位符实现：设置增益
            _gain = gain;
            return Task.FromResult(DetectorResult.Success($"增益已设置为 {gain}（占位符实现）| Gain set to {gain} (placeholder implementation)"));
        }

        public double GetGain()
        {
            // 占位符实现：获取增益
            return _gain;
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                }
                _disposed = true;
            }
            // Runs on every call, including repeat calls after the flag is set, so the base class
            // handles its own repeat-dispose behaviour.
            base.Dispose(disposing);
        }
    }
}
