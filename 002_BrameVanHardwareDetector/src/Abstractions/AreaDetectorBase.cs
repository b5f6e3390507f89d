using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Abstractions.Events;

namespace BrameVan.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 探测器抽象基类，封装公共操作、状态管理和事件发布
    /// </summary>
    public abstract class AreaDetectorBase : IAreaDetector
    {
        /// <summary>
        /// 事件聚合器实例
        /// </summary>
        protected readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// 状态锁
        /// </summary>
        protected readonly object _statusLock = new object();

        /// <summary>
        /// 当前状态
        /// </summary>
        protected DetectorStatus _status = DetectorStatus.Uninitialized;

        /// <summary>
        /// 是否已释放资源
        /// </summary>
        protected bool _disposed = false;

        /// <summary>
        /// 探测器状态
        /// </summary>
        public DetectorStatus Status
        {
            // Reads take the same lock as UpdateStatus, so a caller never sees a status that is
            // only half changed.
            get
            {
                lock (_statusLock)
                {
                    return _status;
                }
            }
        }

        /// <summary>
        /// 探测器类型
        /// </summary>
        public abstract DetectorType Type { get; }

        /// <summary>
        /// 初始化探测器基类
        /// </summary>
        /// <param name="eventAggregator">Prism 事件聚合器</param>
        protected AreaDetectorBase(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        }

        /// <summary>
        /// 获取探测器信息
        /// </summary>
        /// <returns>探测器信息</returns>
        public abstract DetectorInfo GetInfo();

        /// <summary>
        /// 初始化探测器
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Initialization is accepted from Uninitialized and, as the transition table allows,
            // from Error. Initializing is set under the same lock as the check, before the
            // subclass runs, so a concurrent caller sees a busy detector and its check fails.
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Uninitialized && Status != DetectorStatus.Error)
                {
                    return DetectorResult.Failure("探测器已初始化 | Detector already initialized");
                }
                UpdateStatus(DetectorStatus.Initializing);
            }

            try
            {
                var result = await InitializeInternalAsync(cancellationToken);
                
                if (result.IsSuccess)
                {
                    UpdateStatus(DetectorStatus.Ready);
                }
                else
                {
                    // A reported failure and a thrown exception both leave the detector in Error
                    // and publish an error event.
                    UpdateStatus(DetectorStatus.Error);
                    PublishError(result);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("初始化异常 | Initialization exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 启动连续采集
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                // Acquiring is kept after a successful start; only StopAcquisitionAsync brings the
                // status back to Ready.
                UpdateStatus(DetectorStatus.Acquiring);
            }

            try
            {
                var result = await StartAcquisitionInternalAsync(cancellationToken);
                
                if (!result.IsSuccess)
                {
                    // A start that reports failure returns to Ready so the caller can try again;
                    // only an exception goes to Error.
                    UpdateStatus(DetectorStatus.Ready);
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("启动采集异常 | Start acquisition exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 停止连续采集
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            // Stop is allowed in every state but Uninitialized, so it also runs while the detector
            // is Ready, Correcting or in Error.
            if (Status == DetectorStatus.Uninitialized)
            {
                return DetectorResult.Failure(
                    "探测器未初始化，无法执行停止采集操作 | Detector not initialized, cannot stop acquisition");
            }

            try
            {
                var result = await StopAcquisitionInternalAsync(cancellationToken);
                
                // 停止采集后，状态应该是 Ready（即使采集状态为 false）
                // 因为探测器已初始化，只是没有在采集
                if (!result.IsSuccess)
                {
                    // A failed stop leaves the status unchanged and only publishes the error.
                    PublishError(result);
                }
                else if (Status == DetectorStatus.Acquiring)
                {
                    // Only an acquiring detector goes back to Ready; a stop during initialisation
                    // or a correction leaves that operation's status in place.
                    UpdateStatus(DetectorStatus.Ready);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("停止采集异常 | Stop acquisition exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 采集单帧图像
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                // Ready is restored after the internal call whatever its result, so a failed
                // single frame does not block the next command.
                UpdateStatus(DetectorStatus.Acquiring);
            }

            try
            {
                var result = await AcquireSingleFrameInternalAsync(cancellationToken);
                UpdateStatus(DetectorStatus.Ready);
                
                if (!result.IsSuccess)
                {
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("单帧采集异常 | Single frame acquisition exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 执行暗场校正
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> DarkCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }

                // The frame count is checked after the status, so a detector in the wrong state
                // reports that first; zero or a negative count is refused without a status change.
                if (frameCount <= 0)
                {
                    return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
                }
                // Correcting blocks acquisition and other corrections for the whole correction,
                // because they all require Ready.
                UpdateStatus(DetectorStatus.Correcting);
            }

            try
            {
                var result = await DarkCorrectionInternalAsync(frameCount, cancellationToken);
                UpdateStatus(DetectorStatus.Ready);
                
                // 成功时由具体探测器发布校正完成事件；失败在此发布一次错误
                // The detector publishes the completion itself; a failure is published here, once.
                if (!result.IsSuccess)
                {
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("暗场校正异常 | Dark correction exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 执行增益校正
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> GainCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }

                if (frameCount <= 0)
                {
                    return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
                }
                UpdateStatus(DetectorStatus.Correcting);
            }

            try
            {
                var result = await GainCorrectionInternalAsync(frameCount, cancellationToken);
                UpdateStatus(DetectorStatus.Ready);
                
                // 成功时由具体探测器发布校正完成事件；失败在此发布一次错误
                // The detector publishes the completion itself; a failure is published here, once.
                if (!result.IsSuccess)
                {
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("增益校正异常 | Gain correction exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 执行自动校正
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> AutoCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }

                if (frameCount <= 0)
                {
                    return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
                }
                UpdateStatus(DetectorStatus.Correcting);
            }

            try
            {
                var result = await AutoCorrectionInternalAsync(frameCount, cancellationToken);
                UpdateStatus(DetectorStatus.Ready);
                
                if (result.IsSuccess)
                {
                    // This also follows the dark correction pattern, tagged as Auto in the
                    // completion event.
                    PublishCorrectionCompleted(CorrectionType.Auto, result);
                }
                else
                {
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("自动校正异常 | Auto correction exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 执行坏像素校正
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        public async Task<DetectorResult> BadPixelCorrectionAsync(CancellationToken cancellationToken = default)
        {
            // 检查与状态切换同在锁内，并发调用只有一个通过 | Check and change under one lock: one concurrent call passes
            lock (_statusLock)
            {
                if (Status != DetectorStatus.Ready)
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                UpdateStatus(DetectorStatus.Correcting);
            }

            try
            {
                // There is no frame count here, so only the status is checked before the
                // correction runs.
                var result = await BadPixelCorrectionInternalAsync(cancellationToken);
                UpdateStatus(DetectorStatus.Ready);
                
                // 成功时由具体探测器发布校正完成事件；失败在此发布一次错误
                // The detector publishes the completion itself; a failure is published here, once.
                if (!result.IsSuccess)
                {
                    PublishError(result);
                }
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // 取消不是设备故障：回到 Ready | A cancelled call is no device fault: back to Ready
                UpdateStatus(DetectorStatus.Ready);
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure("坏像素校正异常 | Bad pixel correction exception: " + ex.Message, ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 更新探测器状态并发布事件
        /// </summary>
        /// <param name="newStatus">新状态</param>
        protected void UpdateStatus(DetectorStatus newStatus)
        {
            // The check, the change and the status event all happen under the lock, and Prism's
            // default publisher-thread subscribers run inside it, so a handler that waits on
            // another thread reading Status can deadlock.
            lock (_statusLock)
            {
                // 状态转换校验
                if (!IsValidStateTransition(_status, newStatus))
                {
                    // A rejected transition does not throw and leaves the status unchanged; the
                    // calling method does not learn of it and still returns its own result.
                    var errorMessage = $"非法的状态转换：{_status} -> {newStatus} | Invalid state transition: {_status} -> {newStatus}";
                    PublishError(DetectorResult.Failure(errorMessage));
                    return;
                }

                var oldStatus = _status;
                // Setting the same status again does nothing and publishes no event, so Ready to
                // Ready after a stop is silent.
                if (_status != newStatus)
                {
                    _status = newStatus;
                    
                    // 发布状态变更事件
                    _eventAggregator.GetEvent<StatusChangedEvent>().Publish(newStatus);
                    
                    // 状态转换日志（仅 Debug 模式输出）
                    Debug.WriteLine($"状态转换 | State transition: {oldStatus} -> {newStatus}");
                }
            }
        }

        /// <summary>
        /// 验证状态转换是否合法
        /// </summary>
        /// <param name="currentStatus">当前状态</param>
        /// <param name="newStatus">新状态</param>
        /// <returns>是否合法</returns>
        private bool IsValidStateTransition(DetectorStatus currentStatus, DetectorStatus newStatus)
        {
            // 相同状态不需要转换
            if (currentStatus == newStatus)
            {
                // Error can be reached from every state, and the only way out of Error is
                // Initializing; unknown values may only move to Error.
                return true;
            }

            // 定义合法的状态转换
            return currentStatus switch
            {
                DetectorStatus.Uninitialized => newStatus == DetectorStatus.Initializing || newStatus == DetectorStatus.Error,
                DetectorStatus.Initializing => newStatus == DetectorStatus.Ready || newStatus == DetectorStatus.Error,
                DetectorStatus.Ready => newStatus == DetectorStatus.Acquiring || 
                                       newStatus == DetectorStatus.Correcting || 
                                       newStatus == DetectorStatus.Error,
                DetectorStatus.Acquiring => newStatus == DetectorStatus.Ready || 
                                           newStatus == DetectorStatus.Error,
                DetectorStatus.Correcting => newStatus == DetectorStatus.Ready || 
                                            newStatus == DetectorStatus.Error,
                DetectorStatus.Error => newStatus == DetectorStatus.Initializing || 
                                       newStatus == DetectorStatus.Error,
                _ => newStatus == DetectorStatus.Error
            };
        }

        /// <summary>
        /// 发布错误事件
        /// </summary>
        /// <param name="result">包含错误信息的结果</param>
        protected void PublishError(DetectorResult result)
        {
            // Every failure reaches subscribers through this one event, whether it comes from a
            // subclass or from a rejected transition.
            _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(result);
        }

        /// <summary>
        /// 发布图像采集事件
        /// </summary>
        /// <param name="args">图像事件参数</param>
        protected void PublishImageCaptured(ImageCapturedEventArgs args)
        {
            _eventAggregator.GetEvent<ImageCapturedEvent>().Publish(args);
        }

        /// <summary>
        /// 发布校正完成事件
        /// </summary>
        /// <param name="type">校正类型</param>
        /// <param name="result">校正结果</param>
        protected void PublishCorrectionCompleted(CorrectionType type, DetectorResult result)
        {
            // The type and the result travel together, so a subscriber can tell which correction
            // finished.
            _eventAggregator.GetEvent<CorrectionCompletedEvent>().Publish(new CorrectionCompletedEventArgs(type, result));
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed even though this class declares none, so a subclass that
            // adds one does not run it twice.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的受保护方法
        /// </summary>
        /// <param name="disposing">是否正在释放托管资源</param>
        protected virtual void Dispose(bool disposing)
        {
            // Calling Dispose again does nothing; the base class releases nothing itself, so
            // subclasses override this, release their own resources and then call the base method.
            if (!_disposed)
            {
                if (disposing)
                {
                    // 释放托管资源
                    // 子类可以重写此方法来释放特定的资源
                }
                
                _disposed = true;
            }
        }

        // 抽象方法：子类必须实现这些内部方法

        /// <summary>
        /// 初始化探测器的内部实现
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 启动连续采集的内部实现
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> StartAcquisitionInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 停止连续采集的内部实现
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> StopAcquisitionInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 采集单帧图像的内部实现
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> AcquireSingleFrameInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 执行暗场校正的内部实现
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> DarkCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 执行增益校正的内部实现
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> GainCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 执行自动校正的内部实现
        /// </summary>
        /// <param name="frameCount">采集帧数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> AutoCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 执行坏像素校正的内部实现
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>操作结果</returns>
        protected abstract Task<DetectorResult> BadPixelCorrectionInternalAsync(CancellationToken cancellationToken);
    }
}
