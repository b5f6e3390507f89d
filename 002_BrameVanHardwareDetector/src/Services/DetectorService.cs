/*
 * Owns at most one area detector and passes caller requests on to it. InitializeAsync must run
 * first: it loads the configuration, asks the factory for a detector, stores it, and then
 * initializes the hardware. The async operations turn every exception into a failure result and
 * record each failure for GetLastError. GetInfo instead lets the "not initialized" exception reach
 * the caller. A single lock guards the stored detector reference. The detector calls themselves
 * run outside the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Config;
using BrameVan.Hardware.Detector.Factories;

namespace BrameVan.Hardware.Detector.Services
{
    /// <summary>
    /// 探测器服务实现 | Detector service implementation
    /// </summary>
    public class DetectorService : IDetectorService, IDisposable
    {
        private readonly IDetectorFactory _factory;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Guards every read and write of _detector: in Status, Type, InitializeAsync,
        /// GetDetectorOrThrow and Dispose. Awaited detector calls are made after the lock is
        /// released, so a slow hardware call does not block Status or Type.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null before InitializeAsync stores a created detector, and null again after Dispose.
        /// </summary>
        private IAreaDetector? _detector;
        /// <summary>
        /// Holds the most recent failure. A later successful call does not clear it.
        /// </summary>
        private DetectorResult? _lastError;
        private bool _disposed = false;

        /// <summary>
        /// 探测器状态 | Detector status
        /// </summary>
        public DetectorStatus Status
        {
            get
            {
                lock (_lock)
                {
                    // With no detector stored, Status reports Uninitialized and Type reports null.
                    // Otherwise both come from the detector itself.
                    return _detector?.Status ?? DetectorStatus.Uninitialized;
                }
            }
        }

        /// <summary>
        /// 探测器类型 | Detector type
        /// </summary>
        public DetectorType? Type
        {
            get
            {
                lock (_lock)
                {
                    return _detector?.Type;
                }
            }
        }

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        /// <param name="factory">探测器工厂 | Detector factory</param>
        /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
        /// <param name="logger">日志服务 | Logger service</param>
        public DetectorService(
            IDetectorFactory factory,
            IEventAggregator eventAggregator,
            ILoggerService? logger = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The logger is optional. Every log call uses ?., so with no logger the service runs
            // the same but writes nothing.
            _logger = logger?.ForModule("DetectorService");

            _logger?.Info("DetectorService 实例已创建 | DetectorService instance created");
        }

        /// <summary>
        /// 初始化探测器 | Initialize detector
        /// </summary>
        public async Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // 检查是否已经初始化
            lock (_lock)
            {
                // A second call returns a failure here and leaves the existing detector untouched.
                if (_detector != null)
                {
                    var errorMsg = "探测器已初始化 | Detector already initialized";
                    _logger?.Warn(errorMsg);
                    return DetectorResult.Failure(errorMsg);
                }
            }

            try
            {
                _logger?.Info("开始初始化探测器服务 | Starting to initialize detector service");

                // 加载配置
                _logger?.Debug("加载配置文件 | Loading configuration file");
                // A failed configuration result is recorded and returned unchanged, and no
                // detector is created.
                var configResult = ConfigLoader.LoadConfiguration();
                if (!configResult.IsSuccess)
                {
                    _lastError = configResult;
                    _logger?.Error(null, $"加载配置失败 | Failed to load configuration: {configResult.ErrorMessage}");
                    return configResult;
                }

                _logger?.Info($"配置加载成功，探测器类型：{configResult.Data.Type} | Configuration loaded successfully, detector type: {configResult.Data.Type}");

                // 创建探测器实例
                _logger?.Debug("创建探测器实例 | Creating detector instance");
                var createResult = _factory.CreateDetector(configResult.Data);
                if (!createResult.IsSuccess)
                {
                    _lastError = createResult;
                    _logger?.Error(createResult.Exception, 
                        $"创建探测器实例失败 | Failed to create detector instance: {createResult.ErrorMessage}");
                    // The factory result carries the detector as its data, so a new DetectorResult
                    // is built that copies the message, exception and error code.
                    return DetectorResult.Failure(createResult.ErrorMessage, createResult.Exception, createResult.ErrorCode);
                }

                lock (_lock)
                {
                    // The detector is stored before its hardware initialization, so Status and
                    // Type report its own values while the next await is still running.
                    _detector = createResult.Data;
                }

                // 初始化探测器
                _logger?.Debug("初始化探测器硬件 | Initializing detector hardware");
                var initResult = await _detector.InitializeAsync(cancellationToken);
                if (!initResult.IsSuccess)
                {
                    _lastError = initResult;
                    _logger?.Error(initResult.Exception, 
                        $"初始化探测器硬件失败 | Failed to initialize detector hardware: {initResult.ErrorMessage}");
                    return initResult;
                }

                _logger?.Info("探测器服务初始化成功 | Detector service initialized successfully");
                return initResult;
            }
            catch (Exception ex)
            {
                var errorMsg = $"初始化服务失败 | Failed to initialize service: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                _lastError = errorResult;
                return errorResult;
            }
        }

        /// <summary>
        /// 启动连续采集 | Start continuous acquisition
        /// </summary>
        public async Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger?.Info("服务层：启动连续采集 | Service layer: Starting continuous acquisition");

                // When no detector is stored, this throws InvalidOperationException. The catch
                // below turns that into a failure result, so the caller gets a result instead of
                // an exception.
                var detector = GetDetectorOrThrow();
                var result = await detector.StartAcquisitionAsync(cancellationToken);

                if (!result.IsSuccess)
                {
                    // The failure is recorded and logged, but the detector's own result object is
                    // returned unchanged.
                    _lastError = result;
                    _logger?.Error(result.Exception, $"启动采集失败 | Failed to start acquisition: {result.ErrorMessage}");
                }

                return result;
            }
            catch (Exception ex)
            {
                var errorMsg = $"服务层启动采集异常 | Service layer start acquisition exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                _lastError = errorResult;
                return errorResult;
            }
        }

        /// <summary>
        /// 停止采集 | Stop acquisition
        /// </summary>
        public async Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger?.Info("服务层：停止采集 | Service layer: Stopping acquisition");

                var detector = GetDetectorOrThrow();
                var result = await detector.StopAcquisitionAsync(cancellationToken);

                if (!result.IsSuccess)
                {
                    _lastError = result;
                    _logger?.Error(result.Exception, $"停止采集失败 | Failed to stop acquisition: {result.ErrorMessage}");
                }

                return result;
            }
            catch (Exception ex)
            {
                var errorMsg = $"服务层停止采集异常 | Service layer stop acquisition exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                _lastError = errorResult;
                return errorResult;
            }
        }

        /// <summary>
        /// 单帧采集 | Single frame acquisition
        /// </summary>
        public async Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger?.Debug("服务层：单帧采集 | Service layer: Single frame acquisition");

                var detector = GetDetectorOrThrow();
                var result = await detector.AcquireSingleFrameAsync(cancellationToken);

                if (!result.IsSuccess)
                {
                    _lastError = result;
                    _logger?.Error(result.Exception, $"单帧采集失败 | Failed to acquire single frame: {result.ErrorMessage}");
                }

                return result;
            }
            catch (Exception ex)
            {
                var errorMsg = $"服务层单帧采集异常 | Service layer single frame acquisition exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                _lastError = errorResult;
                return errorResult;
            }
        }

        /// <summary>
        /// 自动校正 | Auto correction
        /// </summary>
        public async Task<DetectorResult> AutoCorrectionAsync(int frameCount = 10, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger?.Info($"服务层：执行自动校正，帧数：{frameCount} | Service layer: Executing auto correction, frame count: {frameCount}");

                var detector = GetDetectorOrThrow();
                var result = await detector.AutoCorrectionAsync(frameCount, cancellationToken);

                if (!result.IsSuccess)
                {
                    _lastError = result;
                    _logger?.Error(result.Exception, $"自动校正失败 | Failed to execute auto correction: {result.ErrorMessage}");
                }

                return result;
            }
            catch (Exception ex)
            {
                var errorMsg = $"服务层自动校正异常 | Service layer auto correction exception: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                var errorResult = DetectorResult.Failure(errorMsg, ex);
                _lastError = errorResult;
                return errorResult;
            }
        }

        /// <summary>
        /// 获取探测器信息 | Get detector information
        /// </summary>
        public DetectorInfo GetInfo()
        {
            // Unlike the async operations, this has no catch, so calling it before InitializeAsync
            // throws InvalidOperationException to the caller.
            var detector = GetDetectorOrThrow();
            return detector.GetInfo();
        }

        /// <summary>
        /// 获取最后一次错误信息 | Get last error information
        /// </summary>
        public DetectorResult GetLastError()
        {
            // Returns Success() when no failure has been recorded. For example, after a failed
            // StartAcquisitionAsync followed by a successful StopAcquisitionAsync, this still
            // returns the start failure.
            return _lastError ?? DetectorResult.Success();
        }

        /// <summary>
        /// 获取探测器实例，如果未初始化则抛出异常
        /// Get detector instance, throw exception if not initialized
        /// </summary>
        private IAreaDetector GetDetectorOrThrow()
        {
            // The lock makes the null check and the read of the reference one step relative to
            // Dispose clearing it. The caller uses the returned reference outside the lock.
            lock (_lock)
            {
                if (_detector == null)
                {
                    throw new InvalidOperationException("探测器未初始化，请先调用 InitializeAsync | Detector not initialized, please call InitializeAsync first");
                }

                return _detector;
            }
        }

        /// <summary>
        /// 释放资源 | Dispose resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The standard dispose pattern: finalization is suppressed because Dispose(true) has
            // already released the detector.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的受保护方法 | Protected method to dispose resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (_lock)
                    {
                        // The detector is disposed and cleared under the lock. After this, the
                        // async operations return "not initialized" failures. The _disposed flag
                        // makes a second Dispose do nothing.
                        _detector?.Dispose();
                        _detector = null;
                    }
                }

                _disposed = true;
            }
        }
    }
}
