/*
 * Drives a flat panel detector through the native XISL library and turns its frames and
 * calibration data into results and events. InitializeInternalAsync must run first: it gets the
 * acquisition handle, allocates the unmanaged buffers, creates two auto-reset events and registers
 * the two native callbacks. Starting and stopping set _isAcquiring under _acquisitionLock. The
 * end-of-frame callback copies and publishes frames only while that flag is set, and the
 * end-of-acquisition callback signals _hevEndAcq, which stop, single-frame and correction methods
 * wait on. Dark correction fills the offset buffer that gain and bad-pixel correction read, so
 * auto correction runs them in that order.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Config;

namespace BrameVan.Hardware.Detector.Implementations
{
    /// <summary>
    /// Varex 平板探测器实现 | Varex flat panel detector implementation
    /// 基于 XISLApi.dll 实现
    /// </summary>
    public class VarexDetector : AreaDetectorBase, IVarexDetector
    {
        #region Fields

        /// <summary>
        /// Supplies the starting binning, gain, exposure and ROI values. Its AutoSave and SavePath
        /// decide whether, and where, each correction writes its data as a raw file.
        /// </summary>
        private readonly VarexDetectorConfig _config;
        /// <summary>
        /// Null when no logger is passed. Every log call goes through ?., so logging is then
        /// skipped, while PublishError still reports failures through the base class.
        /// </summary>
        private readonly ILoggerService? _logger;
        private readonly ArrayPool<short> _arrayPool;
        private readonly ConcurrentQueue<short[]> _imageQueue;

        // XISL 句柄和缓冲区
        private IntPtr _hAcqDesc = IntPtr.Zero;
        /// <summary>
        /// _hAcqDesc above stays IntPtr.Zero until InitializeInternalAsync obtains a sensor, and
        /// GetInfo and Dispose treat a non-zero value as initialised. This buffer is registered
        /// with Acquisition_DefineDestBuffers, and OnEndFrameCallback copies each frame out of it.
        /// </summary>
        private IntPtr _pAcqBuffer = IntPtr.Zero;
        /// <summary>
        /// Holds the offset image at 2 bytes per pixel. Dark correction fills it, and it is then
        /// passed to every Acquisition_Acquire_Image call and to the gain acquisition, and copied
        /// for bad-pixel map creation.
        /// </summary>
        private IntPtr _pOffsetBuffer = IntPtr.Zero;
        /// <summary>
        /// Allocated at four times the 2-byte image size. Gain correction acquires into it and then
        /// builds the gain map in place, and the saved map is read back at 4 bytes per pixel.
        /// </summary>
        private IntPtr _pGainBuffer = IntPtr.Zero;
        /// <summary>
        /// Receives the bad-pixel list from Acquisition_CreatePixelMap and is passed to
        /// Acquisition_Acquire_Image together with the offset and gain buffers.
        /// </summary>
        private IntPtr _pCorrList = IntPtr.Zero;
        /// <summary>
        /// Both events are created auto-reset and unsignalled (CreateEvent with manual reset
        /// false). The callbacks set them, and a successful WaitForSingleObject clears them again,
        /// so a zero-timeout wait drains a leftover signal before a new acquisition.
        /// </summary>
        private IntPtr _hevEndFrame = IntPtr.Zero;
        /// <summary>
        /// Signalled by OnEndAcqCallback. StopAcquisitionInternalAsync,
        /// AcquireSingleFrameInternalAsync and both correction methods block on it.
        /// </summary>
        private IntPtr _hevEndAcq = IntPtr.Zero;

        // 回调委托
        private XISLApi.EndFrameCallback? _endFrameCallback;
        /// <summary>
        /// _endFrameCallback and this field keep the delegates handed to native code reachable for
        /// the instance's lifetime. A delegate passed only as a temporary could be
        /// garbage-collected while the library still calls through it.
        /// </summary>
        private XISLApi.EndAcqCallback? _endAcqCallback;

        // 状态
        private bool _isAcquiring = false;
        /// <summary>
        /// _isAcquiring above is true while a continuous or single-frame acquisition runs, and it
        /// gates publishing in OnEndFrameCallback. This lock serialises its updates, together with
        /// those of _acquisitionCts, in the start, stop and single-frame paths.
        /// </summary>
        private readonly object _acquisitionLock = new object();

        // 配置状态
        private BinningMode _binningMode;
        /// <summary>
        /// _binningMode, this field and _exposureTime hold the last value the library accepted.
        /// InitializeInternalAsync re-sends them through ApplyConfiguration, and the Set methods
        /// change them only on HIS_ALL_OK.
        /// </summary>
        private GainMode _gainMode;
        /// <summary>
        /// Copied into each ImageCapturedEventArgs as ExposureTime, so published frames carry the
        /// cached value rather than one read back from the library.
        /// </summary>
        private uint _exposureTime;
        /// <summary>
        /// Written by SetROIAsync and returned by GetROI.
        /// </summary>
        private (uint x, uint y, uint width, uint height) _roi;

        // 采集控制
        private CancellationTokenSource? _acquisitionCts;

        #endregion

        #region Properties

        /// <summary>
        /// 探测器类型 | Detector type
        /// </summary>
        public override DetectorType Type => DetectorType.Varex;

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        public VarexDetector(VarexDetectorConfig config, IEventAggregator eventAggregator, ILoggerService? logger = null)
            : base(eventAggregator)
        {
            // A null config is rejected at once because it seeds the cached modes below and is
            // read again later for AutoSave and SavePath.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger?.ForModule("VarexDetector");
            _arrayPool = ArrayPool<short>.Shared;
            _imageQueue = new ConcurrentQueue<short[]>();

            // 初始化配置状态
            _binningMode = config.BinningMode;
            // These values are only cached here; nothing reaches the hardware until
            // InitializeInternalAsync calls ApplyConfiguration.
            _gainMode = config.GainMode;
            _exposureTime = config.ExposureTime;
            _roi = (config.RoiX, config.RoiY, config.RoiWidth, config.RoiHeight);

            // 创建回调委托
            _endFrameCallback = OnEndFrameCallback;
            // Each delegate is created once per instance, so a retried initialisation registers
            // the same objects, and the fields keep them alive.
            _endAcqCallback = OnEndAcqCallback;

            _logger?.Info("VarexDetector 实例已创建 | VarexDetector instance created");
        }

        #endregion

        #region Internal Methods Implementation

        /// <summary>
        /// 初始化内部实现 | Internal initialization implementation
        /// </summary>
        protected override Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken)
        {
            // The blocking native calls run on the thread pool. If cancellationToken is already
            // cancelled when Task.Run is called, the task is cancelled and the body never runs;
            // once the body starts, the token is not read again. Each failing step returns a
            // failure carrying the XISL return code as errorCode and skips the remaining steps.
            return Task.Run(() =>
            {
                try
                {
                    _logger?.Info("开始初始化 Varex 探测器 | Starting Varex detector initialization");

                    // 获取探测器句柄
                    IntPtr hDesc = IntPtr.Zero;
                    // The field is passed by ref, so the library writes the acquisition handle
                    // straight into _hAcqDesc, which every later call uses.
                    var ret = XISLApi.Acquisition_GetNextSensor(ref _hAcqDesc, ref hDesc);
                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"获取探测器句柄失败 | Failed to get detector handle: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    _logger?.Debug("探测器句柄获取成功 | Detector handle acquired successfully");

                    // 获取探测器配置
                    uint frames, verPixels, horPixels, misc;
                    int actTaps;
                    // Later code treats horPixels as the width and verPixels as the height, as in
                    // the ImageCapturedEventArgs built in OnEndFrameCallback. The other outputs
                    // are discarded or only logged.
                    ret = XISLApi.Acquisition_GetConfiguration(
                        _hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                        out _, out actTaps, out _, out _, out _, out _);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"获取探测器配置失败 | Failed to get detector configuration: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    _logger?.Info($"探测器配置：分辨率 {horPixels}x{verPixels}，数据类型 {misc} | Detector config: resolution {horPixels}x{verPixels}, data type {misc}");

                    // 分配图像缓冲区
                    int bufferSize = (int)(verPixels * horPixels) * sizeof(ushort);
                    // These buffers are not freed on the failure returns below; Dispose frees any
                    // that are non-zero, and an initialisation retried after a failed one frees them
                    // here first, unless an acquisition may still write into them (FreeHGlobal
                    // ignores IntPtr.Zero).
                    if (!_isAcquiring)
                    {
                        Marshal.FreeHGlobal(_pAcqBuffer); Marshal.FreeHGlobal(_pOffsetBuffer);
                        Marshal.FreeHGlobal(_pGainBuffer); Marshal.FreeHGlobal(_pCorrList);
                    }
                    // bufferSize counts 2 bytes per pixel. A 2880×2880 panel gives 8,294,400
                    // pixels and 16,588,800 bytes, so the acquisition, offset and correction-list
                    // buffers get 16,588,800 bytes each and the gain buffer gets 66,355,200.
                    _pAcqBuffer = Marshal.AllocHGlobal(bufferSize);
                    _pOffsetBuffer = Marshal.AllocHGlobal(bufferSize);
                    _pGainBuffer = Marshal.AllocHGlobal(bufferSize * 4);
                    _pCorrList = Marshal.AllocHGlobal(bufferSize);

                    _logger?.Debug($"图像缓冲区已分配，大小：{bufferSize} 字节 | Image buffers allocated, size: {bufferSize} bytes");

                    // 定义目标缓冲区
                    ret = XISLApi.Acquisition_DefineDestBuffers(_hAcqDesc, _pAcqBuffer, 1, verPixels, horPixels);
                    // Registration must follow allocation, because the library is handed the
                    // _pAcqBuffer pointer itself, and OnEndFrameCallback later copies from that
                    // same pointer.
                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"定义目标缓冲区失败 | Failed to define destination buffers: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    // 创建事件句柄
                    // 重试初始化时先关闭上次的事件句柄 | A retried initialisation closes the previous handles first
                    if (_hevEndFrame != IntPtr.Zero) { XISLApi.CloseHandle(_hevEndFrame); XISLApi.CloseHandle(_hevEndAcq); }
                    // The events are created before the callbacks are registered below, so both
                    // handles exist before the library can call back.
                    _hevEndFrame = XISLApi.CreateEvent(IntPtr.Zero, false, false, null);
                    _hevEndAcq = XISLApi.CreateEvent(IntPtr.Zero, false, false, null);

                    _logger?.Debug("事件句柄已创建 | Event handles created");

                    // 设置回调函数
                    ret = XISLApi.Acquisition_SetCallbacksAndMessages(
                        _hAcqDesc, IntPtr.Zero, 0, 0, 
                        _endFrameCallback, _endAcqCallback);

                    // Only after a successful registration do frame and acquisition ends reach
                    // OnEndFrameCallback and OnEndAcqCallback. A failure here leaves the events
                    // created but unused until the next initialisation.
                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"注册回调函数失败 | Failed to register callbacks: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    // 应用初始配置
                    var configResult = ApplyConfiguration();
                    // ApplyConfiguration runs last, once the handle is valid, and its failure
                    // result is returned unchanged, without an error code of its own.
                    if (!configResult.IsSuccess)
                    {
                        _logger?.Error(null, "应用初始配置失败 | Failed to apply initial configuration: " + configResult.ErrorMessage);
                        return configResult;
                    }

                    _logger?.Info("Varex 探测器初始化成功 | Varex detector initialized successfully");
                    return DetectorResult.Success("Varex 探测器初始化成功 | Varex detector initialized successfully");
                }
                catch (Exception ex)
                {
                    // Any exception from the steps, including OutOfMemoryException from
                    // AllocHGlobal, becomes a failure result carrying the exception instead of
                    // faulting the task.
                    string errorMsg = $"初始化异常 | Initialization exception: {ex.Message}";
                    _logger?.Error(ex, errorMsg);
                    return DetectorResult.Failure(errorMsg, ex);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 应用配置到探测器 | Apply configuration to detector
        /// </summary>
        private DetectorResult ApplyConfiguration()
        {
            // Sends binning, gain and exposure in that order and stops at the first non-OK return,
            // so a gain failure leaves the binning already applied. Failures carry only a message,
            // not the return code.
            try
            {
                // 设置 Binning 模式
                var ret = XISLApi.Acquisition_SetCameraBinningMode(_hAcqDesc, (uint)_binningMode);
                if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                {
                    return DetectorResult.Failure($"设置 Binning 模式失败 | Failed to set binning mode: {ret}");
                }

                // 设置增益模式
                ret = XISLApi.Acquisition_SetCameraGain(_hAcqDesc, (uint)_gainMode);
                if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                {
                    return DetectorResult.Failure($"设置增益模式失败 | Failed to set gain mode: {ret}");
                }

                // 设置曝光时间
                uint expTime = _exposureTime;
                // The exposure is copied into a local because Acquisition_SetTimerSync takes it by
                // ref. Whatever the library writes back stays in expTime, and _exposureTime keeps
                // the requested value.
                ret = XISLApi.Acquisition_SetTimerSync(_hAcqDesc, ref expTime);
                if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                {
                    return DetectorResult.Failure($"设置曝光时间失败 | Failed to set exposure time: {ret}");
                }

                return DetectorResult.Success("配置应用成功 | Configuration applied successfully");
            }
            catch (Exception ex)
            {
                return DetectorResult.Failure($"应用配置异常 | Apply configuration exception: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取当前帧编号 | Get current frame number
        /// </summary>
        private int GetCurrentFrameNumber()
        {
            // Reads two counters from Acquisition_GetActFrame and returns the first one cast from
            // uint to int. OnEndFrameCallback calls it once per published frame.
            uint tStart, tNow;
            XISLApi.Acquisition_GetActFrame(_hAcqDesc, out tStart, out tNow);
            return (int)tStart;
        }

        /// <summary>
        /// 启动采集内部实现 | Internal start acquisition implementation
        /// </summary>
        protected override Task<DetectorResult> StartAcquisitionInternalAsync(
            CancellationToken cancellationToken)
        {
            // The flag and a linked token source are set inside the lock before the native start.
            // Every failure path after that undoes both, so a failed start leaves _isAcquiring
            // false and _acquisitionCts null.
            return Task.Run(() =>
            {
                try
                {
                    // The first cancellation check covers a token cancelled after Task.Run
                    // scheduled the body but before it ran. It returns before touching any state.
                    _logger?.Info("开始启动连续采集 | Starting continuous acquisition");

                    // 检查是否已被取消
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger?.Warn("启动采集操作已取消 | Start acquisition operation cancelled");
                        return DetectorResult.Failure("操作已取消 | Operation cancelled");
                    }

                    lock (_acquisitionLock)
                    {
                        // A second start while running is refused rather than restarted. The check
                        // and the flag assignment share one lock, so two concurrent starts cannot
                        // both pass.
                        if (_isAcquiring)
                        {
                            string errorMsg = "采集已在进行中，无法重复启动 | Acquisition already in progress, cannot start again";
                            _logger?.Warn(errorMsg);
                            return DetectorResult.Failure(errorMsg);
                        }

                        // 清理之前可能残留的 CancellationTokenSource
                        if (_acquisitionCts != null)
                        {
                            _logger?.Debug("清理之前的 CancellationTokenSource | Cleaning up previous CancellationTokenSource");
                            try
                            {
                                // A token source left from an earlier run is cancelled before it
                                // is disposed, so anything still observing its token sees
                                // cancellation. If this throws, the exception is logged and the
                                // field is still cleared.
                                _acquisitionCts.Cancel();
                                _acquisitionCts.Dispose();
                            }
                            catch (Exception cleanupEx)
                            {
                                _logger?.Warn($"清理 CancellationTokenSource 时发生异常 | Exception while cleaning CancellationTokenSource: {cleanupEx.Message}");
                            }
                            _acquisitionCts = null;
                        }

                        _isAcquiring = true;
                        // The new source is linked to the caller's token, so cancelling that token
                        // cancels this source too. StopAcquisitionInternalAsync and Dispose later
                        // cancel and dispose it.
                        _acquisitionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    }

                    // 在锁外再次检查取消状态
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A cancellation that arrived while the lock was held rolls back the flag
                        // and token source before any native call, so nothing has been started on
                        // the hardware.
                        lock (_acquisitionLock)
                        {
                            _isAcquiring = false;
                            _acquisitionCts?.Dispose();
                            _acquisitionCts = null;
                        }
                        _logger?.Warn("启动采集操作已取消 | Start acquisition operation cancelled");
                        return DetectorResult.Failure("操作已取消 | Operation cancelled");
                    }

                    // 启动连续采集
                    XISLApi.WaitForSingleObject(_hevEndAcq, 0); // 清除残留信号 | drain a stale end-of-acquisition signal
                    // The continuous run uses the offset, gain and correction-list buffers as they
                    // stand, so its corrections depend on which correction methods have run since
                    // initialisation.
                    var ret = XISLApi.Acquisition_Acquire_Image(
                        _hAcqDesc, 0, 0, 256,
                        _pOffsetBuffer, _pGainBuffer, _pCorrList);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        // A rejected start clears the state before it returns the XISL code as
                        // errorCode, so a later start call is accepted.
                        lock (_acquisitionLock)
                        {
                            _isAcquiring = false;
                            _acquisitionCts?.Dispose();
                            _acquisitionCts = null;
                        }
                        string errorMsg = $"启动采集失败 | Failed to start acquisition: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    _logger?.Info("连续采集已启动 | Continuous acquisition started");
                    return DetectorResult.Success("采集已启动 | Acquisition started");
                }
                catch (OperationCanceledException)
                {
                    // Both catch blocks repeat the rollback of the failure paths above. The
                    // OperationCanceledException branch differs only in reporting a cancellation
                    // instead of an exception message.
                    lock (_acquisitionLock)
                    {
                        _isAcquiring = false;
                        _acquisitionCts?.Dispose();
                        _acquisitionCts = null;
                    }
                    _logger?.Warn("启动采集操作已取消 | Start acquisition operation cancelled");
                    return DetectorResult.Failure("操作已取消 | Operation cancelled");
                }
                catch (Exception ex)
                {
                    lock (_acquisitionLock)
                    {
                        _isAcquiring = false;
                        _acquisitionCts?.Dispose();
                        _acquisitionCts = null;
                    }
                    string errorMsg = $"启动采集异常 | Start acquisition exception: {ex.Message}";
                    _logger?.Error(ex, errorMsg);
                    return DetectorResult.Failure(errorMsg, ex);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 停止采集内部实现 | Internal stop acquisition implementation
        /// </summary>
        protected override Task<DetectorResult> StopAcquisitionInternalAsync(
            CancellationToken cancellationToken)
        {
            // Stopping has three phases: abort, a bounded wait for the end-of-acquisition event,
            // and state cleanup. The cleanup runs whether the wait was signalled, timed out or was
            // cancelled.
            return Task.Run(() =>
            {
                try
                {
                    _logger?.Info("开始停止采集 | Starting to stop acquisition");

                    // 检查是否已被取消
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger?.Warn("停止采集操作已取消 | Stop acquisition operation cancelled");
                        return DetectorResult.Failure("操作已取消 | Operation cancelled");
                    }

                    lock (_acquisitionLock)
                    {
                        // When nothing is running, success is returned without calling
                        // Acquisition_Abort, so a second stop call returns success without
                        // touching the library.
                        if (!_isAcquiring)
                        {
                            _logger?.Debug("采集未运行，无需停止 | Acquisition not running, no need to stop");
                            return DetectorResult.Success("采集未运行 | Acquisition not running");
                        }
                    }

                    // 停止采集
                    var ret = XISLApi.Acquisition_Abort(_hAcqDesc);
                    // The abort's return code is only logged; a non-OK return still continues to
                    // the wait and the cleanup.
                    _logger?.Debug($"调用 Acquisition_Abort，返回码：{ret} | Called Acquisition_Abort, return code: {ret}");

                    // 等待采集结束事件，但检查取消令牌
                    const int timeoutMs = 5000; // 5秒超时
                    // The wait is cut into 100 ms slices so the token can be checked between them:
                    // 5000 / 100 gives at most 50 slices. waitedMs counts slices, not measured
                    // time, and grows only after a timed-out slice, so a signalled slice leaves it
                    // below 5000.
                    int waitedMs = 0;
                    while (waitedMs < timeoutMs)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger?.Warn("停止采集操作已取消，但仍会清理资源 | Stop acquisition operation cancelled, but will still clean up resources");
                            break;
                        }

                        uint waitResult = XISLApi.WaitForSingleObject(_hevEndAcq, 100); // 每次等待100ms
                        // 0 is WAIT_OBJECT_0: OnEndAcqCallback signalled the event, and because
                        // the event is auto-reset this wait also clears it.
                        if (waitResult == 0) // WAIT_OBJECT_0
                        {
                            break; // 采集已正常停止
                        }
                        waitedMs += 100;
                    }

                    // 清理状态
                    lock (_acquisitionLock)
                    {
                        // Reached on all three ways out of the loop. The flag goes false and the
                        // token source is cancelled and disposed under the lock.
                        _isAcquiring = false;

                        // 清理 CancellationTokenSource
                        if (_acquisitionCts != null)
                        {
                            try
                            {
                                _acquisitionCts.Cancel();
                                _acquisitionCts.Dispose();
                            }
                            catch (Exception cleanupEx)
                            {
                                _logger?.Warn($"清理 CancellationTokenSource 时发生异常 | Exception while cleaning CancellationTokenSource: {cleanupEx.Message}");
                            }
                            _acquisitionCts = null;
                        }
                    }

                    // 检查是否超时
                    if (waitedMs >= timeoutMs && !cancellationToken.IsCancellationRequested)
                    {
                        // A timeout is reported, with errorCode -2, only when the token was not
                        // cancelled. The state above is already cleared, so a new start is
                        // accepted even after a timeout.
                        string warnMsg = $"停止采集超时（{timeoutMs}ms），但资源已清理 | Stop acquisition timeout ({timeoutMs}ms), but resources cleaned up";
                        _logger?.Warn(warnMsg);
                        return DetectorResult.Failure(warnMsg, errorCode: -2); // 返回失败，但资源已清理
                    }

                    // 检查是否被取消
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A token cancelled at any point up to here, even after the event was
                        // signalled, turns the result into a cancellation failure.
                        _logger?.Info("停止采集操作已取消，资源已清理 | Stop acquisition operation cancelled, resources cleaned up");
                        return DetectorResult.Failure("操作已取消 | Operation cancelled");
                    }

                    _logger?.Info("采集已停止 | Acquisition stopped");
                    return DetectorResult.Success("采集已停止 | Acquisition stopped");
                }
                catch (OperationCanceledException)
                {
                    lock (_acquisitionLock)
                    {
                        _isAcquiring = false;
                        _acquisitionCts?.Dispose();
                        _acquisitionCts = null;
                    }
                    _logger?.Warn("停止采集操作已取消 | Stop acquisition operation cancelled");
                    return DetectorResult.Failure("操作已取消 | Operation cancelled");
                }
                catch (Exception ex)
                {
                    // 发生异常时强制清理状态
                    lock (_acquisitionLock)
                    {
                        _isAcquiring = false;
                        _acquisitionCts?.Dispose();
                        _acquisitionCts = null;
                    }
                    string errorMsg = $"停止采集异常 | Stop acquisition exception: {ex.Message}";
                    _logger?.Error(ex, errorMsg);
                    return DetectorResult.Failure(errorMsg, ex);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 采集单帧内部实现 | Internal single frame acquisition implementation
        /// </summary>
        protected override Task<DetectorResult> AcquireSingleFrameInternalAsync(
            CancellationToken cancellationToken)
        {
            // Sets _isAcquiring for the duration so that OnEndFrameCallback publishes the frame
            // and sets _hevEndFrame. The finally block clears the flag on every exit, including
            // the failure and timeout returns.
            return Task.Run(() =>
            {
                try
                {
                    // 采集单帧：期间置采集标志，帧回调才会发布图像；先清除残留的事件信号
                    // The acquiring flag lets the frame callback publish; stale signals are drained first.
                    XISLApi.WaitForSingleObject(_hevEndFrame, 0);
                    XISLApi.WaitForSingleObject(_hevEndAcq, 0);
                    lock (_acquisitionLock) _isAcquiring = true;
                    var ret = XISLApi.Acquisition_Acquire_Image(
                        _hAcqDesc, 1, 0, 0,
                        _pOffsetBuffer, _pGainBuffer, _pCorrList);

                    // A non-OK start returns only a message, without the return code; the finally
                    // block still resets the flag.
                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        return DetectorResult.Failure($"单帧采集失败 | Failed to acquire single frame: {ret}");
                    }

                    // 等待帧完成，再等待这次单帧采集结束，之后的采集才会被接受
                    // Wait for the frame, then for the one-frame acquisition to end, so the next call is accepted
                    uint waitResult = XISLApi.WaitForSingleObject(_hevEndFrame, 5000);
                    // The end-of-acquisition wait runs only if the frame arrived, so the two waits
                    // can take up to 10,000 ms together. A timeout in either one gives the same
                    // timeout failure.
                    if (waitResult == 0) waitResult = XISLApi.WaitForSingleObject(_hevEndAcq, 5000);
                    if (waitResult != 0) // WAIT_OBJECT_0
                    {
                        return DetectorResult.Failure("单帧采集超时 | Single frame acquisition timeout");
                    }

                    return DetectorResult.Success("单帧采集成功 | Single frame acquired successfully");
                }
                catch (Exception ex)
                {
                    return DetectorResult.Failure($"单帧采集异常 | Single frame acquisition exception: {ex.Message}", ex);
                }
                finally
                {
                    // Written under the lock, like every other write of the flag in the start,
                    // stop and single-frame paths. Once it is false, a later frame callback
                    // returns without publishing.
                    lock (_acquisitionLock) _isAcquiring = false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 暗场校正内部实现 | Internal dark correction implementation
        /// </summary>
        protected override Task<DetectorResult> DarkCorrectionInternalAsync(
            int frameCount,
            CancellationToken cancellationToken)
        {
            // Acquires an offset image into _pOffsetBuffer and blocks until OnEndAcqCallback
            // signals. Only then does the buffer hold the finished data that saving, gain
            // correction and bad-pixel correction read.
            return Task.Run(() =>
            {
                try
                {
                    _logger?.Info($"开始暗场校正，帧数：{frameCount} | Starting dark correction, frame count: {frameCount}");

                    // 获取探测器配置
                    uint frames, verPixels, horPixels, misc;
                    int actTaps;
                    // The size is read from the handle again instead of being cached, so it
                    // follows the library's current configuration.
                    var ret = XISLApi.Acquisition_GetConfiguration(
                        _hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                        out _, out actTaps, out _, out _, out _, out _);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"获取探测器配置失败 | Failed to get detector configuration: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    _logger?.Debug($"调用 Acquisition_Acquire_OffsetImage，分辨率：{horPixels}x{verPixels} | Calling Acquisition_Acquire_OffsetImage, resolution: {horPixels}x{verPixels}");

                    // 采集暗场
                    XISLApi.WaitForSingleObject(_hevEndAcq, 0); // 清除残留信号 | drain a stale end-of-acquisition signal
                    // frameCount is cast to uint in the default unchecked context, so a negative
                    // count becomes a large value; for example -1 becomes 4294967295.
                    ret = XISLApi.Acquisition_Acquire_OffsetImage(
                        _hAcqDesc, _pOffsetBuffer, verPixels, horPixels, (uint)frameCount);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"采集暗场图像失败 | Failed to acquire offset image: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    // 等待采集完成
                    uint waitResult = XISLApi.WaitForSingleObject(_hevEndAcq, 60000);
                    // The wait allows 60000 ms, and any non-zero result is passed on as the
                    // errorCode. A Win32 timeout gives WAIT_TIMEOUT (258), and WAIT_FAILED
                    // (0xFFFFFFFF) becomes -1 when cast to int.
                    if (waitResult != 0) // WAIT_OBJECT_0
                    {
                        string timeoutMsg = $"等待暗场采集完成超时 | Timeout waiting for offset acquisition: {waitResult}";
                        _logger?.Warn(timeoutMsg);
                        return DetectorResult.Failure(timeoutMsg, errorCode: (int)waitResult);
                    }

                    // 保存暗场数据
                    if (_config.AutoSave && !string.IsNullOrEmpty(_config.SavePath))
                    {
                        try
                        {
                            // The name is the prefix plus local time to the second.
                            // File.WriteAllBytes overwrites an existing file, so two saves within
                            // the same second share a name and the later one is kept.
                            string filePath = Path.Combine(_config.SavePath, $"offset_{DateTime.Now:yyyyMMdd_HHmmss}.raw");
                            Directory.CreateDirectory(_config.SavePath);

                            // 读取数据并保存
                            int bufferSize = (int)(verPixels * horPixels) * sizeof(ushort);
                            // The data are copied into a managed array first, at 2 bytes per
                            // pixel; for 2880×2880 that is 16,588,800 bytes.
                            byte[] data = new byte[bufferSize];
                            Marshal.Copy(_pOffsetBuffer, data, 0, bufferSize);
                            File.WriteAllBytes(filePath, data);
                            _logger?.Info($"暗场数据已保存到：{filePath} | Offset data saved to: {filePath}");
                        }
                        catch (Exception saveEx)
                        {
                            // A save failure is published as an error but does not change the
                            // outcome: the correction still returns success.
                            string warnMsg = $"保存暗场数据失败 | Failed to save offset data: {saveEx.Message}";
                            _logger?.Warn(warnMsg);
                            PublishError(DetectorResult.Failure(warnMsg, saveEx));
                        }
                    }

                    var result = DetectorResult.Success("暗场校正完成 | Dark correction completed");
                    // Completion is published here, so subscribers are told even when
                    // AutoCorrectionInternalAsync is the caller.
                    PublishCorrectionCompleted(CorrectionType.Dark, result);
                    _logger?.Info("暗场校正完成 | Dark correction completed");
                    return result;
                }
                catch (Exception ex)
                {
                    string errorMsg = $"暗场校正异常 | Dark correction exception: {ex.Message}";
                    _logger?.Error(ex, errorMsg);
                    var errorResult = DetectorResult.Failure(errorMsg, ex);
                    // Returned only: the base class publishes every failed correction once.
                    return errorResult;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 增益校正内部实现 | Internal gain correction implementation
        /// </summary>
        protected override Task<DetectorResult> GainCorrectionInternalAsync(
            int frameCount,
            CancellationToken cancellationToken)
        {
            // Acquires into _pGainBuffer using whatever the last dark correction left in
            // _pOffsetBuffer, waits for the end-of-acquisition signal, then turns the acquired
            // data into a gain map in the same buffer. Failure and timeout handling follow the
            // dark correction above.
            return Task.Run(() =>
            {
                try
                {
                    _logger?.Info($"开始增益校正，帧数：{frameCount} | Starting gain correction, frame count: {frameCount}");

                    // 获取探测器配置
                    uint frames, verPixels, horPixels, misc;
                    int actTaps;
                    var ret = XISLApi.Acquisition_GetConfiguration(
                        _hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                        out _, out actTaps, out _, out _, out _, out _);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"获取探测器配置失败 | Failed to get detector configuration: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    _logger?.Debug($"调用 Acquisition_Acquire_GainImage，分辨率：{horPixels}x{verPixels} | Calling Acquisition_Acquire_GainImage, resolution: {horPixels}x{verPixels}");

                    // 采集增益图像
                    XISLApi.WaitForSingleObject(_hevEndAcq, 0); // 清除残留信号 | drain a stale end-of-acquisition signal
                    ret = XISLApi.Acquisition_Acquire_GainImage(
                        _hAcqDesc, _pOffsetBuffer, _pGainBuffer, verPixels, horPixels, (uint)frameCount);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"采集增益图像失败 | Failed to acquire gain image: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    // 等待采集完成
                    uint waitResult = XISLApi.WaitForSingleObject(_hevEndAcq, 60000);
                    if (waitResult != 0) // WAIT_OBJECT_0
                    {
                        string timeoutMsg = $"等待增益采集完成超时 | Timeout waiting for gain acquisition: {waitResult}";
                        _logger?.Warn(timeoutMsg);
                        return DetectorResult.Failure(timeoutMsg, errorCode: (int)waitResult);
                    }

                    _logger?.Debug("创建增益映射 | Creating gain map");

                    // 创建增益映射
                    ret = XISLApi.Acquisition_CreateGainMap(
                        _pGainBuffer, _pGainBuffer, (int)(verPixels * horPixels), frameCount);

                    // Acquisition_CreateGainMap receives _pGainBuffer as both source and
                    // destination, so the map replaces the acquired data in place, over verPixels
                    // × horPixels pixels and frameCount frames.
                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        string errorMsg = $"创建增益映射失败 | Failed to create gain map: {ret}";
                        _logger?.Error(null, $"{errorMsg}，返回码：{(int)ret}");
                        return DetectorResult.Failure(errorMsg, errorCode: (int)ret);
                    }

                    // 保存增益数据
                    if (_config.AutoSave && !string.IsNullOrEmpty(_config.SavePath))
                    {
                        try
                        {
                            string filePath = Path.Combine(_config.SavePath, $"gain_{DateTime.Now:yyyyMMdd_HHmmss}.raw");
                            Directory.CreateDirectory(_config.SavePath);

                            // 读取数据并保存
                            int bufferSize = (int)(verPixels * horPixels) * sizeof(float);
                            // The map is saved at 4 bytes per pixel: 2880×2880 gives 33,177,600
                            // bytes, within the 66,355,200 bytes allocated for the gain buffer.
                            byte[] data = new byte[bufferSize];
                            Marshal.Copy(_pGainBuffer, data, 0, bufferSize);
                            File.WriteAllBytes(filePath, data);
                            _logger?.Info($"增益数据已保存到：{filePath} | Gain data saved to: {filePath}");
                        }
                        catch (Exception saveEx)
                        {
                            string warnMsg = $"保存增益数据失败 | Failed to save gain data: {saveEx.Message}";
                            _logger?.Warn(warnMsg);
                            PublishError(DetectorResult.Failure(warnMsg, saveEx));
                        }
                    }

                    var result = DetectorResult.Success("增益校正完成 | Gain correction completed");
                    PublishCorrectionCompleted(CorrectionType.Gain, result);
                    _logger?.Info("增益校正完成 | Gain correction completed");
                    return result;
                }
                catch (Exception ex)
                {
                    string errorMsg = $"增益校正异常 | Gain correction exception: {ex.Message}";
                    _logger?.Error(ex, errorMsg);
                    var errorResult = DetectorResult.Failure(errorMsg, ex);
                    return errorResult;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 自动校正内部实现 | Internal auto correction implementation
        /// </summary>
        protected override async Task<DetectorResult> AutoCorrectionInternalAsync(
            int frameCount,
            CancellationToken cancellationToken)
        {
            // Awaits the three correction methods directly, in the order dark, gain, bad pixel,
            // and stops at the first failure. The returned failure wraps the stage's message with
            // its name and keeps that stage's Exception and ErrorCode. Each stage publishes its
            // own completion, so this method only returns a combined result.
            try
            {
                _logger?.Info($"开始自动校正，帧数：{frameCount} | Starting auto correction, frame count: {frameCount}");

                // 先执行暗场校正
                _logger?.Debug("执行暗场校正 | Executing dark correction");
                // If the token is cancelled before a stage's Task.Run starts, the await throws
                // TaskCanceledException, which the catch below turns into a failure result.
                var darkResult = await DarkCorrectionInternalAsync(frameCount, cancellationToken);

                if (!darkResult.IsSuccess)
                {
                    string errorMsg = "自动校正失败：暗场校正失败 | Auto correction failed: dark correction failed - " + darkResult.ErrorMessage;
                    _logger?.Error(null, errorMsg);
                    return DetectorResult.Failure(errorMsg, darkResult.Exception, darkResult.ErrorCode);
                }

                // 再执行增益校正
                _logger?.Debug("执行增益校正 | Executing gain correction");
                var gainResult = await GainCorrectionInternalAsync(frameCount, cancellationToken);

                if (!gainResult.IsSuccess)
                {
                    string errorMsg = "自动校正失败：增益校正失败 | Auto correction failed: gain correction failed - " + gainResult.ErrorMessage;
                    _logger?.Error(null, errorMsg);
                    return DetectorResult.Failure(errorMsg, gainResult.Exception, gainResult.ErrorCode);
                }

                // 再执行坏像素校正
                _logger?.Debug("执行坏像素校正 | Executing bad pixel correction");
                // Bad-pixel correction follows dark correction because it builds its map from the
                // offset image in _pOffsetBuffer.
                var badPixelResult = await BadPixelCorrectionInternalAsync(cancellationToken);

                if (!badPixelResult.IsSuccess)
                {
                    string errorMsg = "自动校正失败：坏像素校正失败 | Auto correction failed: bad pixel correction failed - " + badPixelResult.ErrorMessage;
                    _logger?.Error(null, errorMsg);
                    return DetectorResult.Failure(errorMsg, badPixelResult.Exception, badPixelResult.ErrorCode);
                }

                var correctionResult = DetectorResult.Success("自动校正完成 | Auto correction completed");
                _logger?.Info("自动校正完成 | Auto correction completed");
                return correctionResult;
            }
            catch (Exception ex)
            {
                string errorMsg = $"自动校正异常 | Auto correction exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                return errorResult;
            }
        }

        /// <summary>
        /// 坏像素校正内部实现 | Internal bad pixel correction implementation
        /// </summary>
        protected override Task<DetectorResult> BadPixelCorrectionInternalAsync(
            CancellationToken cancellationToken)
        {
            // Copies the offset image into a scratch unmanaged block and asks
            // Acquisition_CreatePixelMap for the list size with a null output pointer. It then
            // calls it again to write the list into _pCorrList. The finally block frees the
            // scratch block on every path, including the early returns.
            return Task.Run(() =>
            {
                try
                {
                    // 获取探测器配置
                    uint frames, verPixels, horPixels, misc;
                    int actTaps;
                    var ret = XISLApi.Acquisition_GetConfiguration(
                        _hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                        out _, out actTaps, out _, out _, out _, out _);

                    if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        return DetectorResult.Failure($"获取探测器配置失败 | Failed to get detector configuration: {ret}");
                    }

                    // bufferSize here is a pixel count, not bytes; the scratch block is twice
                    // that, for example 16,588,800 bytes for 2880×2880.
                    int bufferSize = (int)(verPixels * horPixels);
                    IntPtr pBadPixelList = Marshal.AllocHGlobal(bufferSize * sizeof(short));

                    try
                    {
                        // 坏像素由暗场图像检出 | Bad pixels are found in the dark (offset) image
                        var darkImage = new byte[bufferSize * sizeof(short)];
                        // The copy goes from the offset buffer to a managed array and from there
                        // to the scratch block, so the library receives a copy and _pOffsetBuffer
                        // itself is never passed to Acquisition_CreatePixelMap.
                        Marshal.Copy(_pOffsetBuffer, darkImage, 0, darkImage.Length);
                        Marshal.Copy(darkImage, 0, pBadPixelList, darkImage.Length);

                        // 创建坏像素列表
                        int listSize = 0;
                        ret = XISLApi.Acquisition_CreatePixelMap(
                            pBadPixelList, (int)verPixels, (int)horPixels, IntPtr.Zero, ref listSize);

                        // The size query counts as usable if it returned HIS_ALL_OK or reported a
                        // non-zero size, so a non-OK return with listSize set still goes on to the
                        // second call.
                        if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK && listSize == 0)
                        {
                            return DetectorResult.Failure($"获取坏像素列表大小失败 | Failed to get bad pixel list size: {ret}");
                        }

                        ret = XISLApi.Acquisition_CreatePixelMap(
                            pBadPixelList, (int)verPixels, (int)horPixels, _pCorrList, ref listSize);

                        if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK)
                        {
                            return DetectorResult.Failure($"创建坏像素列表失败 | Failed to create bad pixel list: {ret}");
                        }

                        // 保存坏像素数据
                        if (_config.AutoSave && !string.IsNullOrEmpty(_config.SavePath))
                        {
                            try
                            {
                                string filePath = Path.Combine(_config.SavePath, $"badpixel_{DateTime.Now:yyyyMMdd_HHmmss}.raw");
                                Directory.CreateDirectory(_config.SavePath);

                                // 读取数据并保存
                                byte[] data = new byte[listSize];
                                // listSize is used as a byte count here, so the raw file holds
                                // exactly listSize bytes from _pCorrList.
                                Marshal.Copy(_pCorrList, data, 0, listSize);
                                File.WriteAllBytes(filePath, data);
                            }
                            catch (Exception saveEx)
                            {
                                PublishError(DetectorResult.Failure($"保存坏像素数据失败 | Failed to save bad pixel data: {saveEx.Message}", saveEx));
                            }
                        }

                        // The reported count is listSize divided by 4 in integer arithmetic; a
                        // listSize of 400 reports 100.
                        var result = DetectorResult.Success($"坏像素校正完成，检测到 {listSize / 4} 个坏像素 | Bad pixel correction completed, detected {listSize / 4} bad pixels");
                        PublishCorrectionCompleted(CorrectionType.BadPixel, result);
                        return result;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pBadPixelList);
                    }
                }
                catch (Exception ex)
                {
                    var errorResult = DetectorResult.Failure($"坏像素校正异常 | Bad pixel correction exception: {ex.Message}", ex);
                    return errorResult;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// 获取探测器信息 | Get detector information
        /// </summary>
        public override DetectorInfo GetInfo()
        {
            // Starts from fixed defaults. When a handle exists and Acquisition_GetConfiguration
            // succeeds, width and height come from horPixels and verPixels; otherwise both fall
            // back to 2880. It does not wait and leaves the acquisition state unchanged.
            try
            {
                var info = new DetectorInfo
                {
                    Type = DetectorType.Varex,
                    Model = "Varex 4343N",
                    SerialNumber = "Unknown",
                    FirmwareVersion = "Unknown",
                    BitDepth = 16
                };

                // 如果已初始化，获取实际配置
                if (_hAcqDesc != IntPtr.Zero)
                {
                    uint frames, verPixels, horPixels, misc;
                    int actTaps;
                    var ret = XISLApi.Acquisition_GetConfiguration(
                        _hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                        out _, out actTaps, out _, out _, out _, out _);

                    if (ret == XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        info.MaxWidth = horPixels;
                        info.MaxHeight = verPixels;
                        info.PixelSize = 139.0; // Varex 4343N 像素大小 139 μm
                        info.Model = "Varex 4343N";
                    }
                    else
                    {
                        info.MaxWidth = 2880;
                        info.MaxHeight = 2880;
                        info.PixelSize = 139.0;
                    }
                }
                else
                {
                    info.MaxWidth = 2880;
                    info.MaxHeight = 2880;
                    info.PixelSize = 139.0;
                }

                return info;
            }
            catch (Exception ex)
            {
                // An exception still yields an info object: the model is marked as an error and
                // the exception message goes into SerialNumber, so the error is reported in the
                // returned object rather than thrown.
                return new DetectorInfo
                {
                    Type = DetectorType.Varex,
                    Model = "Varex (Error)",
                    SerialNumber = $"Error: {ex.Message}",
                    FirmwareVersion = "Unknown",
                    MaxWidth = 2880,
                    MaxHeight = 2880,
                    PixelSize = 139.0,
                    BitDepth = 16
                };
            }
        }

        #endregion

        #region IVarexDetector Specific Methods

        /// <summary>
        /// 设置 Binning 模式 | Set binning mode
        /// </summary>
        public Task<DetectorResult> SetBinningModeAsync(BinningMode mode)
        {
            // Sends the mode to the library on a pool thread as its uint value, with no
            // cancellation token. _binningMode changes only on HIS_ALL_OK, so GetBinningMode
            // reports the last accepted mode.
            return Task.Run(() =>
            {
                try
                {
                    var ret = XISLApi.Acquisition_SetCameraBinningMode(_hAcqDesc, (uint)mode);

                    if (ret == XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        _binningMode = mode;
                        return DetectorResult.Success($"Binning 模式已设置为 {mode} | Binning mode set to {mode}");
                    }

                    return DetectorResult.Failure($"设置 Binning 模式失败 | Failed to set binning mode: {ret}");
                }
                catch (Exception ex)
                {
                    return DetectorResult.Failure($"设置 Binning 模式异常 | Set binning mode exception: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 获取 Binning 模式 | Get binning mode
        /// </summary>
        public BinningMode GetBinningMode()
        {
            return _binningMode;
        }

        /// <summary>
        /// 设置增益模式 | Set gain mode
        /// </summary>
        public Task<DetectorResult> SetGainModeAsync(GainMode mode)
        {
            // Same pattern as SetBinningModeAsync: _gainMode changes only when the library returns
            // HIS_ALL_OK, so a rejected mode leaves the cached one in place.
            return Task.Run(() =>
            {
                try
                {
                    var ret = XISLApi.Acquisition_SetCameraGain(_hAcqDesc, (uint)mode);

                    if (ret == XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        _gainMode = mode;
                        return DetectorResult.Success($"增益模式已设置为 {mode} | Gain mode set to {mode}");
                    }

                    return DetectorResult.Failure($"设置增益模式失败 | Failed to set gain mode: {ret}");
                }
                catch (Exception ex)
                {
                    return DetectorResult.Failure($"设置增益模式异常 | Set gain mode exception: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 获取增益模式 | Get gain mode
        /// </summary>
        public GainMode GetGainMode()
        {
            return _gainMode;
        }

        /// <summary>
        /// 设置曝光时间 | Set exposure time
        /// </summary>
        public Task<DetectorResult> SetExposureTimeAsync(uint milliseconds)
        {
            return Task.Run(() =>
            {
                try
                {
                    uint expTime = milliseconds;
                    // expTime is passed by ref. On success the field stores the requested
                    // milliseconds, not any value the library writes back into expTime.
                    var ret = XISLApi.Acquisition_SetTimerSync(_hAcqDesc, ref expTime);

                    if (ret == XISLApi.HIS_RETURN.HIS_ALL_OK)
                    {
                        _exposureTime = milliseconds;
                        return DetectorResult.Success($"曝光时间已设置为 {milliseconds} ms | Exposure time set to {milliseconds} ms");
                    }

                    return DetectorResult.Failure($"设置曝光时间失败 | Failed to set exposure time: {ret}");
                }
                catch (Exception ex)
                {
                    return DetectorResult.Failure($"设置曝光时间异常 | Set exposure time exception: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 获取曝光时间 | Get exposure time
        /// </summary>
        public uint GetExposureTime()
        {
            return _exposureTime;
        }

        /// <summary>
        /// 设置 ROI 区域 | Set ROI region
        /// </summary>
        public Task<DetectorResult> SetROIAsync(uint x, uint y, uint width, uint height)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Only the cached tuple changes; no library call is made, so no XISL return
                    // code can fail this method.
                    _roi = (x, y, width, height);

                    return DetectorResult.Success($"ROI 区域已设置 | ROI region set: ({x}, {y}, {width}x{height})");
                }
                catch (Exception ex)
                {
                    return DetectorResult.Failure($"设置 ROI 区域异常 | Set ROI region exception: {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// 获取 ROI 区域 | Get ROI region
        /// </summary>
        public (uint x, uint y, uint width, uint height) GetROI()
        {
            return _roi;
        }

        #endregion

        #region Callback Methods

        /// <summary>
        /// 帧结束回调 | Frame end callback
        /// </summary>
        private void OnEndFrameCallback(IntPtr hAcqDesc)
        {
            // Returns before any work when no acquisition is flagged, so such a frame is neither
            // published nor signals _hevEndFrame. AcquireSingleFrameInternalAsync relies on the
            // flag being set to receive its frame.
            if (!_isAcquiring) return;

            try
            {
                // 获取图像尺寸
                uint frames, verPixels, horPixels, misc;
                // The size comes from the handle the library passes in, once per frame. The later
                // copy uses the short[] overload, so 16-bit values above 32767 read as negative;
                // for example 40000 becomes -25536.
                int actTaps;
                XISLApi.Acquisition_GetConfiguration(
                    hAcqDesc, out frames, out verPixels, out horPixels, out misc,
                    out _, out actTaps, out _, out _, out _, out _);

                // The size is counted in pixels, not bytes, because Marshal.Copy on short[] counts
                // elements.
                int bufferSize = (int)(verPixels * horPixels);

                // 每帧一个恰好 宽×高 的新数组：订阅者在后台线程读取，发布后不再复用
                // A new array of exactly width × height per frame: background subscribers read it after Publish.
                short[] imageData = new short[bufferSize];

                // 复制图像数据
                Marshal.Copy(_pAcqBuffer, imageData, 0, bufferSize);

                // 获取当前帧号
                int frameNumber = GetCurrentFrameNumber();

                // 创建事件参数
                var eventArgs = new ImageCapturedEventArgs
                {
                    ImageData = imageData,
                    Width = horPixels,
                    Height = verPixels,
                    FrameNumber = frameNumber,
                    CaptureTime = DateTime.Now,
                    ExposureTime = _exposureTime,
                    SavePath = _config.SavePath
                };

                // 发布事件
                PublishImageCaptured(eventArgs);

                // The image is published before _hevEndFrame is set, so a single-frame waiter
                // wakes only after Publish has been handed the frame.
                _logger?.Debug($"图像采集完成，帧号：{frameNumber}，分辨率：{horPixels}x{verPixels} | Image captured, frame: {frameNumber}, resolution: {horPixels}x{verPixels}");

                // 设置帧结束事件
                if (_hevEndFrame != IntPtr.Zero)
                {
                    XISLApi.SetEvent(_hevEndFrame);
                }
            }
            catch (Exception ex)
            {
                // Failures are published rather than rethrown, so no exception escapes into the
                // native caller. _hevEndFrame is not set on this path, so a single-frame wait runs
                // until its timeout.
                string errorMsg = $"回调函数异常 | Callback exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                PublishError(errorResult);
            }
        }

        /// <summary>
        /// 采集结束回调 | End acquisition callback
        /// </summary>
        private void OnEndAcqCallback(IntPtr hAcqDesc)
        {
            // Unlike the frame callback, this one is not gated by _isAcquiring. Every
            // end-of-acquisition notification resets the onboard options and signals _hevEndAcq,
            // including those of dark and gain acquisitions.
            try
            {
                // 清理板载选项
                XISLApi.Acquisition_Reset_OnboardOptions(hAcqDesc);

                // 设置采集结束事件
                if (_hevEndAcq != IntPtr.Zero)
                {
                    XISLApi.SetEvent(_hevEndAcq);
                }
            }
            catch (Exception ex)
            {
                var errorResult = DetectorResult.Failure($"采集结束回调异常 | End acquisition callback exception: {ex.Message}", ex);
                PublishError(errorResult);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// 释放托管和非托管资源 | Dispose managed and unmanaged resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The token source is released only when disposing is true. The native abort,
            // CloseAll, buffer frees and handle closes run on both paths, each group in its own
            // try block so that one failure does not skip the rest.
            if (!_disposed)
            {
                _logger?.Info("开始释放 VarexDetector 资源 | Starting to dispose VarexDetector resources");

                if (disposing)
                {
                    // 清理 CancellationTokenSource
                    try
                    {
                        _acquisitionCts?.Cancel();
                        _acquisitionCts?.Dispose();
                        _acquisitionCts = null;
                        _logger?.Debug("采集取消令牌源已释放 | Acquisition cancellation token source disposed");
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn($"释放 CancellationTokenSource 时发生异常 | Exception disposing CancellationTokenSource: {ex.Message}");
                        // 使用 Debug.WriteLine 作为后备，确保异常不会丢失
                        System.Diagnostics.Debug.WriteLine($"释放 CancellationTokenSource 时发生异常 | Exception disposing CancellationTokenSource: {ex.Message}");
                    }
                }

                // 停止采集
                try
                {
                    // The abort is sent only if an acquisition is flagged, and CloseAll follows
                    // whenever a handle exists. Resetting _hAcqDesc to zero makes GetInfo return
                    // its defaults afterwards.
                    if (_hAcqDesc != IntPtr.Zero && _isAcquiring)
                    {
                        XISLApi.Acquisition_Abort(_hAcqDesc);
                        _isAcquiring = false;
                        _logger?.Debug("采集已停止 | Acquisition stopped");
                    }

                    // 关闭 XISL 连接
                    if (_hAcqDesc != IntPtr.Zero)
                    {
                        XISLApi.Acquisition_CloseAll();
                        _hAcqDesc = IntPtr.Zero;
                        _logger?.Debug("XISL 连接已关闭 | XISL connections closed");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"关闭 XISL 连接时发生异常 | Exception closing XISL connections: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"关闭 XISL 连接时发生异常 | Exception closing XISL connections: {ex.Message}");
                }

                // 释放缓冲区
                try
                {
                    // The buffers are freed only after the abort and CloseAll calls above, because
                    // _pAcqBuffer was registered with the library as its frame destination. Each
                    // pointer is zeroed, so a later free sees IntPtr.Zero instead of a freed
                    // address.
                    if (_pAcqBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_pAcqBuffer);
                        _pAcqBuffer = IntPtr.Zero;
                    }

                    if (_pOffsetBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_pOffsetBuffer);
                        _pOffsetBuffer = IntPtr.Zero;
                    }

                    if (_pGainBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_pGainBuffer);
                        _pGainBuffer = IntPtr.Zero;
                    }

                    if (_pCorrList != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_pCorrList);
                        _pCorrList = IntPtr.Zero;
                    }
                    _logger?.Debug("图像缓冲区已释放 | Image buffers freed");
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"释放缓冲区时发生异常 | Exception freeing buffers: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"释放缓冲区时发生异常 | Exception freeing buffers: {ex.Message}");
                }

                // 释放事件句柄
                try
                {
                    // Each handle is zeroed after closing; both callbacks test for IntPtr.Zero
                    // before calling SetEvent.
                    if (_hevEndFrame != IntPtr.Zero)
                    {
                        XISLApi.CloseHandle(_hevEndFrame);
                        _hevEndFrame = IntPtr.Zero;
                    }

                    if (_hevEndAcq != IntPtr.Zero)
                    {
                        XISLApi.CloseHandle(_hevEndAcq);
                        _hevEndAcq = IntPtr.Zero;
                    }
                    _logger?.Debug("事件句柄已释放 | Event handles freed");
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"释放事件句柄时发生异常 | Exception freeing event handles: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"释放事件句柄时发生异常 | Exception freeing event handles: {ex.Message}");
                }

                _logger?.Info("VarexDetector 资源释放完成 | VarexDetector resources disposed");
                // The base class is disposed last, after this class has released all of its native
                // resources.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
