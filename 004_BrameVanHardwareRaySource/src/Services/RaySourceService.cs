/*
 * Wraps one X-ray source built by the factory and serialises its commands. Initialisation, on/off
 * and voltage or current sets each wait on a one-slot semaphore, while reads, warm-up and
 * emergency shutdown go straight to the source. The control, setting and reading methods return an
 * error result until InitializeAsync succeeds, because each first checks IsInitialized and a
 * non-null source. IsXRayOn is not taken from command results: it follows XrayStateChangedEvent,
 * and EmergencyShutdownAsync clears it directly. After initialisation, when the config enables it,
 * a timer polls the system status and republishes it as StatusUpdatedEvent until an emergency
 * shutdown disposes the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Abstractions.Events;
using BrameVan.Hardware.RaySource.Config;

namespace BrameVan.Hardware.RaySource.Services
{
    /// <summary>
    /// 射线源服务实现
    /// 负责射线源初始化、射线控制、参数设置及状态查询
    /// </summary>
    public class RaySourceService : IRaySourceService
    {
        #region 依赖注入

        /// <summary>
        /// Builds the concrete source from the type string passed to InitializeAsync.
        /// </summary>
        private readonly IRaySourceFactory _factory;
        /// <summary>
        /// Supplies the validation, the inclusive voltage and current limits, and the
        /// status-polling switch and interval.
        /// </summary>
        private readonly RaySourceConfig _config;
        /// <summary>
        /// Used both to receive XrayStateChangedEvent and to publish error, operation-result and
        /// status events.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Replaced on each InitializeAsync. It stays set after a failed initialisation or an
        /// emergency shutdown until the next InitializeAsync or Dispose releases it.
        /// </summary>
        private IXRaySource _currentSource;
        /// <summary>
        /// Null until monitoring starts. StartStatusMonitoring treats non-null as "already
        /// running", and EmergencyShutdownAsync disposes it and sets it back to null.
        /// </summary>
        private Timer _statusTimer;                 // 状态轮询定时器 | status polling timer
        /// <summary>
        /// Set only after Dispose finishes without an exception, so a Dispose that threw can be
        /// called again.
        /// </summary>
        private bool _isDisposed = false;

        #endregion

        #region 线程安全

        /// <summary>
        /// 操作锁，确保单线程操作
        /// </summary>
        private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);

        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志服务</param>
        public RaySourceService(ILoggerService logger)
        {
            // Only _logger is assigned here; the factory, config and aggregator fields are left
            // unset and no event subscription is made.
            _logger = logger.ForModule("RaySource.Service");
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="factory">射线源工厂</param>
        /// <param name="config">配置项</param>
        /// <param name="eventAggregator">事件聚合器</param>
        public RaySourceService(IRaySourceFactory factory, RaySourceConfig config, IEventAggregator eventAggregator)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The subscription that follows is the only place IsXRayOn can become true in this
            // class.
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

            // 订阅事件
            _eventAggregator.GetEvent<XrayStateChangedEvent>().Subscribe(OnXRayStateChanged);
        }

        /// <summary>
        /// 当前射线源实例
        /// </summary>
        public IXRaySource CurrentSource => _currentSource;

        /// <summary>
        /// 射线源是否已初始化
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// 射线当前状态
        /// </summary>
        public bool IsXRayOn { get; private set; }

        #region 事件处理

        /// <summary>
        /// X射线状态变化事件处理
        /// </summary>
        /// <param name="isOn">是否开启</param>
        private void OnXRayStateChanged(bool isOn)
        {
            // Subscribed without a ThreadOption, so Prism calls this on the publisher's thread and
            // IsXRayOn may change from any thread.
            IsXRayOn = isOn;
            Console.WriteLine($"[服务层] 射线状态更新: {(isOn ? "开启" : "关闭")}");
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 初始化射线源
        /// </summary>
        /// <param name="sourceType">射线源类型</param>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> InitializeAsync(string sourceType)
        {
            // A second concurrent InitializeAsync waits here until the first finishes, then sees
            // IsInitialized and returns the duplicate error.
            await _operationLock.WaitAsync();
            try
            {
                if (IsInitialized)
                {
                    // Only EmergencyShutdownAsync clears IsInitialized, so re-initialising needs
                    // an emergency shutdown first.
                    return XRayResult.Error("射线源已初始化，请勿重复初始化");
                }

                // 验证配置
                (bool isValid, string errorMessage) = _config.Validate();
                // Validate returns a flag and a message. A false flag stops the method before any
                // source is disposed or created.
                if (!isValid)
                {
                    return XRayResult.Error($"配置验证失败: {errorMessage}");
                }

                // 创建射线源实例；先释放上次（紧急关闭或初始化失败后）留下的实例，在线程池上以免阻塞调用线程的上下文
                // The instance left by an emergency shutdown or a failed initialisation is disposed first.
                if (_currentSource != null) await Task.Run(_currentSource.Dispose);
                // A null result leaves _currentSource null, so every guarded method keeps
                // returning its not-initialised error.
                _currentSource = _factory.CreateRaySource(sourceType);
                if (_currentSource == null)
                {
                    return XRayResult.Error($"创建射线源实例失败: {sourceType}");
                }

                // 初始化射线源
                XRayResult result = await _currentSource.InitializeAsync();
                
                // On failure the source's own result is returned unchanged and IsInitialized stays
                // false. The instance is kept, and the next attempt disposes it.
                if (result.Success)
                {
                    IsInitialized = true;
                    // Called while the lock is held. The timer's first read runs at once on a pool
                    // thread, and ReadSystemStatusAsync does not need the lock.
                    StartStatusMonitoring();
                    Console.WriteLine($"[服务层] 射线源初始化成功: {sourceType}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from validation, disposal, the factory or the source become an error
                // result plus an ErrorOccurredEvent, which the operate view shows as a message
                // box. The finally block still releases the lock.
                string errorMsg = $"初始化异常: {ex.Message}";
                // 发布错误事件
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// 开启射线源
        /// </summary>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> TurnOnAsync()
        {
            // The check runs before the lock is taken, so a call made while InitializeAsync is
            // still running returns this error instead of waiting.
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化，无法开启射线");
            }

            await _operationLock.WaitAsync();
            try
            {
                // IsXRayOn is not updated here; it changes only through XrayStateChangedEvent or
                // emergency shutdown.
                XRayResult result = await _currentSource.TurnOnAsync();

                return result;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// 关闭射线源（标准关闭流程）
        /// </summary>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> TurnOffAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化，无法关闭射线");
            }

            await _operationLock.WaitAsync();
            try
            {
                // Same pattern as TurnOnAsync: the source's result is passed through unchanged.
                XRayResult result = await _currentSource.TurnOffAsync();

                return result;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// 紧急关闭射线源（跳过等待流程，强制关闭）
        /// </summary>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> EmergencyShutdownAsync()
        {
            // Works even when nothing was initialised: with no source it only resets state,
            // publishes the completion event and returns success.
            try
            {
                Console.WriteLine("[紧急关闭] 执行紧急关闭程序...");

                // 直接执行关闭操作，不等待操作锁
                if (_currentSource != null)
                {
                    XRayResult offResult = await _currentSource.TurnOffAsync();
                    await Task.Delay(500); // 等待关闭指令生效
                    XRayResult closeResult = await _currentSource.CloseOffAsync();
                    // 关闭或断开失败时射线可能仍开启：报告失败，不重置状态
                    // A failed off (of an initialised source) or close may leave the beam on: report it, keep the state.
                    if (IsInitialized && !offResult.Success || !closeResult.Success)
                        throw new InvalidOperationException((closeResult.Success ? offResult : closeResult).ErrorMessage);
                }

                // 直接重置状态，不依赖事件
                _statusTimer?.Dispose();
                // Nulling the timer lets the next successful InitializeAsync start a new polling
                // timer.
                _statusTimer = null;
                // With IsInitialized false, every guarded method returns the not-initialised
                // error, including a status read from a timer tick already in flight.
                IsInitialized = false;
                IsXRayOn = false;

                // 发布紧急关闭完成事件
                _eventAggregator.GetEvent<OperationResultEvent>().Publish(new OperationResultData("紧急关闭", true, "紧急关闭完成"));

                return XRayResult.Ok("紧急关闭完成");
            }
            catch (Exception ex)
            {
                // A throw here skips the resets above, so IsInitialized, IsXRayOn and the timer
                // keep their previous values and the shutdown can be called again.
                string errorMsg = $"紧急关闭异常: {ex.Message}";
                // 发布错误事件
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
        }

        /// <summary>
        /// 设置输出电压
        /// </summary>
        /// <param name="voltage">电压 (kV)</param>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> SetVoltageAsync(float voltage)
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化，无法设置电压");
            }

            // 检查参数范围
            if (voltage < _config.MinVoltage || voltage > _config.MaxVoltage)
            {
                // The limits are inclusive. With MinVoltage 20 and MaxVoltage 160, a value of 160
                // passes, while 160.5 returns this error without touching the lock or the source.
                return XRayResult.Error($"电压参数超出范围：{_config.MinVoltage}-{_config.MaxVoltage}kV");
            }

            await _operationLock.WaitAsync();
            try
            {
                XRayResult result = await _currentSource.SetVoltageAsync(voltage);

                return result;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// 设置输出电流
        /// </summary>
        /// <param name="current">电流 (μA)</param>
        /// <returns>操作结果</returns>
        public async Task<XRayResult> SetCurrentAsync(float current)
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化，无法设置电流");
            }

            // 检查参数范围
            if (current < _config.MinCurrent || current > _config.MaxCurrent)
            {
                // Same inclusive check as for voltage. For example, limits of 10 to 1000 accept 10
                // and reject 1000.5.
                return XRayResult.Error($"电流参数超出范围：{_config.MinCurrent}-{_config.MaxCurrent}μA");
            }

            await _operationLock.WaitAsync();
            try
            {
                XRayResult result = await _currentSource.SetCurrentAsync(current);

                return result;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// 读取当前输出电压
        /// </summary>
        /// <returns>电压值 (kV)</returns>
        public async Task<XRayResult> ReadVoltageAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化");
            }

            // Reads do not wait on _operationLock, so they may overlap a set or an on/off command
            // that is in progress.
            return await _currentSource.ReadVoltageAsync();
        }

        /// <summary>
        /// 读取当前输出电流
        /// </summary>
        /// <returns>电流值 (μA)</returns>
        public async Task<XRayResult> ReadCurrentAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化");
            }

            return await _currentSource.ReadCurrentAsync();
        }

        /// <summary>
        /// 获取系统状态
        /// </summary>
        /// <returns>系统状态信息</returns>
        public async Task<XRayResult> ReadSystemStatusAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化");
            }

            // The polling timer publishes this result's Data only when the read succeeds and the
            // Data is a SystemStatusData.
            return await _currentSource.ReadSystemStatusAsync();
        }

        /// <summary>
        /// 检查系统错误
        /// </summary>
        /// <returns>错误信息列表</returns>
        public async Task<XRayResult> CheckErrorsAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化");
            }

            return await _currentSource.CheckErrorsAsync();
        }

        /// <summary>
        /// 清除系统错误
        /// </summary>
        /// <returns>清除结果</returns>
        public async Task<XRayResult> ClearErrorsAsync()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化");
            }

            // 写入错误确认变量后发布清除成功事件
            try
            {
                // A failed clear is returned as it is, with no event. Only a success publishes
                // OperationResultEvent, which makes the operate view re-query both commands'
                // CanExecute.
                XRayResult result = await _currentSource.ClearErrorsAsync();
                if (!result.Success) return result;
                _eventAggregator.GetEvent<OperationResultEvent>().Publish(new OperationResultData("清除错误", true, null));
                // The success result carries this fixed text rather than the source's own result.
                return XRayResult.Ok("错误已清除");
            }
            catch (Exception ex)
            {
                string errorMsg = $"清除错误失败: {ex.Message}";
                // 发布错误事件
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(errorMsg);
                return XRayResult.Error(errorMsg);
            }
        }

        /// <summary>
        /// 预热射线源：通过当前射线源写入预热命令
        /// </summary>
        public XRayResult WarmUp()
        {
            if (!IsInitialized || _currentSource == null)
            {
                return XRayResult.Error("射线源未初始化，无法预热");
            }
            // Synchronous and outside the lock: the source's WarmUp result is returned directly.
            return _currentSource.WarmUp();
        }

        /// <summary>
        /// 按配置的轮询间隔读取系统状态并发布 StatusUpdatedEvent（EnableAutoStatusMonitoring 开启时）
        /// </summary>
        private void StartStatusMonitoring()
        {
            // Returns early when monitoring is disabled in the config or a timer already exists,
            // so repeated initialisation does not stack timers.
            if (!_config.EnableAutoStatusMonitoring || _statusTimer != null) return;
            // The due time of 0 polls at once, then every StatusPollingInterval milliseconds; an
            // interval of 500 gives two reads per second. The async lambda is not awaited by the
            // timer, so ticks keep their schedule regardless of read time, and failed reads are
            // dropped without notice.
            _statusTimer = new Timer(async _ =>
            {
                XRayResult status = await ReadSystemStatusAsync();
                if (status.Success && status.Data is SystemStatusData data)
                {
                    _eventAggregator.GetEvent<StatusUpdatedEvent>().Publish(data);
                }
            }, null, 0, _config.StatusPollingInterval);
        }
        #endregion

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Returns here only if an earlier call completed. After an exception, _isDisposed
            // stays false.
            if (_isDisposed) return;

            try
            {
                // 执行紧急关闭（在线程池上运行，避免调用线程的同步上下文阻塞其后续操作）
                Task.Run(() => EmergencyShutdownAsync()).Wait();

                // 释放射线源实例
                _currentSource?.Dispose();
                // The source is disposed even when the shutdown reported a failure, because
                // EmergencyShutdownAsync returns an error result instead of throwing.
                _currentSource = null;

                // 释放锁
                _operationLock?.Dispose();

                _isDisposed = true;
                Console.WriteLine("[服务层] 资源已释放");
            }
            catch (Exception ex)
            {
                // Exceptions during disposal are written to the console and not rethrown.
                Console.WriteLine($"[服务层] 资源释放异常: {ex.Message}");
            }
        }
    }
}
