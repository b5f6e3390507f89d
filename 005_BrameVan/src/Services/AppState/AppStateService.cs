/*
 * Keeps the application's current motion, ray source, detector, system, camera, calibration,
 * linked-view and recipe-execution state, and tells the UI when any of it changes. Hardware events
 * arrive through Prism event-aggregator subscriptions and are turned into new state objects that
 * feed the same Update methods callers use. Each update swaps the field with Interlocked.Exchange,
 * skips the notification if the same reference was passed again, and otherwise queues
 * PropertyChanged and a typed changed event on the UI dispatcher. Motion state is rebuilt from
 * live axis readings plus cached geometry, so callers' motion values are used only when that read
 * fails. Dispose unsubscribes from the aggregator and clears handlers, and later updates are
 * logged and dropped.
 */
using System.Windows.Threading;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Abstractions.Events;
using BrameVan.Hardware.RaySource.Abstractions.Enums;
using BrameVan.Hardware.RaySource.Services;
using XP.Hardware.MotionControl.Abstractions;
using XP.Hardware.MotionControl.Abstractions.Enums;
using XP.Hardware.MotionControl.Abstractions.Events;
using XP.Hardware.MotionControl.Services;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Abstractions.Events;
using BrameVan.Hardware.Detector.Services;
using BrameVan.Models;
using Prism.Events;
using Prism.Mvvm;

namespace BrameVan.Services.AppState;

// ==================== 状态变更事件参数 | State changed event args ====================

/// <summary>
/// 状态变更事件参数。
/// State changed event args.
/// </summary>
/// <typeparam name="T">状态类型 | State type</typeparam>
public sealed class StateChangedEventArgs<T> : EventArgs
{
    /// <summary>变更前的状态值 | Value before change</summary>
    public T OldValue { get; }

    /// <summary>变更后的状态值 | Value after change</summary>
    public T NewValue { get; }

    /// <summary>
    /// 初始化状态变更事件参数。
    /// Initializes state changed event args.
    /// </summary>
    /// <param name="oldValue">变更前的状态值 | Value before change</param>
    /// <param name="newValue">变更后的状态值 | Value after change</param>
    public StateChangedEventArgs(T oldValue, T newValue)
    {
        // Stored as given: RaiseOnDispatcher passes the exact references it swapped, so handlers
        // can compare old and new by reference.
        OldValue = oldValue;
        NewValue = newValue;
    }
}

/// <summary>
/// 联动视图请求事件参数。
/// Linked view request event args.
/// </summary>
public sealed class LinkedViewRequestEventArgs : EventArgs
{
    /// <summary>目标物理位置 X | Target physical X</summary>
    public double TargetX { get; }

    /// <summary>目标物理位置 Y | Target physical Y</summary>
    public double TargetY { get; }

    /// <summary>目标物理位置 Z | Target physical Z</summary>
    public double TargetZ { get; }

    /// <summary>
    /// 初始化联动视图请求事件参数。
    /// Initializes linked view request event args.
    /// </summary>
    /// <param name="targetX">目标物理位置 X | Target physical X</param>
    /// <param name="targetY">目标物理位置 Y | Target physical Y</param>
    /// <param name="targetZ">目标物理位置 Z | Target physical Z</param>
    public LinkedViewRequestEventArgs(double targetX, double targetY, double targetZ)
    {
        // These are physical coordinates produced by CalibrationMatrix.Transform in
        // RequestLinkedView, not the pixel coordinates the caller supplied.
        TargetX = targetX;
        TargetY = targetY;
        TargetZ = targetZ;
    }
}

/// <summary>
/// 应用全局状态集中管理服务。
/// Application-wide state management service.
/// </summary>
public class AppStateService : BindableBase, IAppStateService, IDisposable
{
    /// <summary>
    /// Captured once in the constructor. Every PropertyChanged and typed event is posted here with
    /// BeginInvoke, so handlers run asynchronously after the Update call has returned.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly IRaySourceService _raySourceService;
    private readonly IMotionSystem _motionSystem;
    private readonly IMotionControlService _motionControlService;
    private readonly IDetectorService _detectorService;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Kept so Dispose can unsubscribe each aggregator event; Dispose skips any token that is null.
    /// </summary>
    private readonly SubscriptionToken? _axisStatusChangedToken;
    private readonly SubscriptionToken? _geometryUpdatedToken;
    private readonly SubscriptionToken? _detectorStatusChangedToken;
    private readonly SubscriptionToken? _detectorImageCapturedToken;
    private readonly SubscriptionToken? _raySourceStatusUpdatedToken;
    private readonly SubscriptionToken? _raySourceStatusChangedToken;
    private readonly SubscriptionToken? _raySourceVariablesConnectedToken;
    /// <summary>
    /// Checked at the start of each Update method and hardware handler; once set, updates are
    /// logged or silently dropped.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Filled from GeometryUpdatedEvent, or from GetCurrentGeometry on the first refresh when no
    /// event has arrived; after that it changes only when a new geometry event replaces it.
    /// </summary>
    private GeometryData? _latestGeometry;

    // 当前状态字段 | Current state fields
    private MotionState _motionState = MotionState.Default;
    /// <summary>
    /// Interlocked.Exchange&lt;T&gt; requires reference types, and the Default instances mean the
    /// getters never return null before the first update.
    /// </summary>
    private RaySourceState _raySourceState = RaySourceState.Default;
    /// <summary>
    /// Only the two ray-source status handlers take this lock; UpdateRaySourceState called directly
    /// and the disconnect reset do not.
    /// </summary>
    private readonly object _raySourceEventLock = new(); // 射线源状态变更与状态更新串行 | status changes and updates in turn
    private DetectorState _detectorState = DetectorState.Default;
    private SystemState _systemState = SystemState.Default;
    private CameraState _cameraState = CameraState.Default;
    /// <summary>
    /// Null until UpdateCalibrationMatrix is first called; RequestLinkedView reports an error while
    /// it is null.
    /// </summary>
    private CalibrationMatrix? _calibrationMatrix;
    private LinkedViewState _linkedViewState = LinkedViewState.Default;
    private RecipeExecutionState _recipeExecutionState = RecipeExecutionState.Default;

    // 探测器最新帧（引用复制，不深拷贝）| Latest detector frame (reference copy, no deep copy)
    private volatile BrameVan.Hardware.Detector.Abstractions.ImageCapturedEventArgs? _latestDetectorFrame;

    // ==================== 状态变更事件 | State changed events ====================

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<MotionState>>? MotionStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<RaySourceState>>? RaySourceStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<DetectorState>>? DetectorStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<SystemState>>? SystemStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<CameraState>>? CameraStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<LinkedViewState>>? LinkedViewStateChanged;

    /// <inheritdoc />
    public event EventHandler<StateChangedEventArgs<RecipeExecutionState>>? RecipeExecutionStateChanged;

    /// <inheritdoc />
    public event EventHandler<LinkedViewRequestEventArgs>? LinkedViewRequested;

    // ==================== 构造函数 | Constructor ====================

    /// <summary>
    /// 初始化应用全局状态服务。
    /// Initializes the application state service.
    /// </summary>
    /// <param name="raySourceService">射线源服务 | Ray source service</param>
    /// <param name="motionSystem">运动系统 | Motion system</param>
    /// <param name="motionControlService">运动控制服务 | Motion control service</param>
    /// <param name="detectorService">探测器服务 | Detector service</param>
    /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
    /// <param name="logger">日志服务 | Logger service</param>
    public AppStateService(
        IRaySourceService raySourceService,
        IMotionSystem motionSystem,
        IMotionControlService motionControlService,
        IDetectorService detectorService,
        IEventAggregator eventAggregator,
        ILoggerService logger)
    {
        // All checks run before any subscription, so a failed construction leaves no handlers
        // registered with the aggregator.
        ArgumentNullException.ThrowIfNull(raySourceService);
        ArgumentNullException.ThrowIfNull(motionSystem);
        ArgumentNullException.ThrowIfNull(motionControlService);
        ArgumentNullException.ThrowIfNull(detectorService);
        ArgumentNullException.ThrowIfNull(eventAggregator);
        ArgumentNullException.ThrowIfNull(logger);

        _raySourceService = raySourceService;
        _motionSystem = motionSystem;
        _motionControlService = motionControlService;
        _detectorService = detectorService;
        _eventAggregator = eventAggregator;
        _logger = logger.ForModule<AppStateService>();
        // Without a WPF Application this uses the constructing thread's dispatcher, and queued
        // notifications then run only if that thread pumps a dispatcher loop.
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // Geometry and axis subscriptions use Prism's default publisher-thread option, so these
        // handlers run synchronously on whichever thread publishes.
        _geometryUpdatedToken = _eventAggregator.GetEvent<GeometryUpdatedEvent>()
            .Subscribe(
                OnGeometryUpdated);

        _axisStatusChangedToken = _eventAggregator.GetEvent<AxisStatusChangedEvent>()
            .Subscribe(
                OnAxisStatusChanged);

        // 订阅探测器事件 | Subscribe to detector events
        _detectorStatusChangedToken = _eventAggregator.GetEvent<StatusChangedEvent>()
            .Subscribe(
                OnDetectorStatusChanged,
                ThreadOption.BackgroundThread);

        // BackgroundThread subscriptions run on the thread pool, so detector and ray-source
        // handlers can run concurrently with each other and with UI-thread callers; the atomic
        // exchanges and the ray-source lock exist for this.
        _detectorImageCapturedToken = _eventAggregator.GetEvent<ImageCapturedEvent>()
            .Subscribe(
                OnDetectorImageCaptured,
                ThreadOption.BackgroundThread);

        // 射线源订阅（需求 9.2, 9.7, 9.9, 10.6）
        // RaySource subscriptions (Requirements 9.2, 9.7, 9.9, 10.6)
        _raySourceStatusUpdatedToken = _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.StatusUpdatedEvent>()
            .Subscribe(OnRaySourceStatusUpdated, ThreadOption.BackgroundThread);

        // Status changes and status updates can interleave on separate pool threads; both handlers
        // serialize their read-modify-write through _raySourceEventLock.
        _raySourceStatusChangedToken = _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.RaySourceStatusChangedEvent>()
            .Subscribe(OnRaySourceStatusChanged, ThreadOption.BackgroundThread);

        // Only a disconnect changes state; a connect is just logged, and values return with the
        // next status update.
        _raySourceVariablesConnectedToken = _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.VariablesConnectedEvent>()
            .Subscribe(OnRaySourceVariablesConnected, ThreadOption.BackgroundThread);

        // Runs after every subscription exists, seeding MotionState from hardware; if the read
        // fails, MotionState stays at Default until a later refresh succeeds.
        SubscribeToExistingServices();

        _logger.Info("AppStateService initialized");
    }

    /// <inheritdoc />
    public MotionState MotionState => _motionState;

    /// <inheritdoc />
    public RaySourceState RaySourceState => _raySourceState;

    /// <inheritdoc />
    public DetectorState DetectorState => _detectorState;

    /// <inheritdoc />
    public SystemState SystemState => _systemState;

    /// <inheritdoc />
    public CameraState CameraState => _cameraState;

    /// <inheritdoc />
    public CalibrationMatrix? CalibrationMatrix => _calibrationMatrix;

    /// <inheritdoc />
    public LinkedViewState LinkedViewState => _linkedViewState;

    /// <inheritdoc />
    public RecipeExecutionState RecipeExecutionState => _recipeExecutionState;

    /// <inheritdoc />
    public BrameVan.Hardware.Detector.Abstractions.ImageCapturedEventArgs? LatestDetectorFrame => _latestDetectorFrame;

    // ==================== 状态更新方法 | State update methods ====================

    /// <inheritdoc />
    public void UpdateMotionState(MotionState newState)
    {
        // 第一步：验证 newState 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newState);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateMotionState");
            return;
        }

        // When the hardware read succeeds, the caller's newState is discarded and the live
        // snapshot is stored instead.
        if (TryRefreshMotionStateFromHardware("UpdateMotionState"))
        {
            return;
        }

        // Reached only when the hardware refresh threw, so the caller's state is the fallback.
        SetMotionState(newState);
    }

    /// <inheritdoc />
    public void UpdateRaySourceState(RaySourceState newState)
    {
        // 第一步：验证 newState 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newState);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateRaySourceState");
            return;
        }

        // Exchange returns the previous reference atomically, so two concurrent updates each see a
        // distinct old value and each queues its own notification.
        var oldState = Interlocked.Exchange(ref _raySourceState, newState);

        // 第二步：原子性 Exchange 获取旧状态并设置新状态
        // 第三步：比较引用，相同则跳过（不触发事件）
        if (ReferenceEquals(oldState, newState))
            return;

        // The field already holds newState, so readers of RaySourceState see it before the queued
        // handlers run.
        RaiseOnDispatcher(oldState, newState, RaySourceStateChanged, nameof(RaySourceState));
    }

    /// <inheritdoc />
    public void UpdateDetectorState(DetectorState newState)
    {
        // 第一步：验证 newState 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newState);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateDetectorState");
            return;
        }

        // OnDetectorStatusChanged builds a new object for every status event, so each one passes
        // this reference check and raises DetectorStateChanged even when all fields match.
        var oldState = Interlocked.Exchange(ref _detectorState, newState);

        // 第二步：原子性 Exchange 获取旧状态并设置新状态
        // 第三步：比较引用，相同则跳过（不触发事件）
        if (ReferenceEquals(oldState, newState))
            return;

        RaiseOnDispatcher(oldState, newState, DetectorStateChanged, nameof(DetectorState));
    }

    /// <inheritdoc />
    public void UpdateSystemState(SystemState newState)
    {
        // 第一步：验证 newState 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newState);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateSystemState");
            return;
        }

        // RequestLinkedView reaches here with a copy of the current SystemState, so that error
        // report also goes through this path.
        var oldState = Interlocked.Exchange(ref _systemState, newState);

        // 第二步：原子性 Exchange 获取旧状态并设置新状态
        // 第三步：比较引用，相同则跳过（不触发事件）
        if (ReferenceEquals(oldState, newState))
            return;

        RaiseOnDispatcher(oldState, newState, SystemStateChanged, nameof(SystemState));
    }

    /// <inheritdoc />
    public void UpdateCameraState(CameraState newState)
    {
        // 第一步：验证 newState 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newState);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateCameraState");
            return;
        }

        var oldState = Interlocked.Exchange(ref _cameraState, newState);

        // 第二步：原子性 Exchange 获取旧状态并设置新状态
        // 第三步：比较引用，相同则跳过（不触发事件）
        if (ReferenceEquals(oldState, newState))
            return;

        RaiseOnDispatcher(oldState, newState, CameraStateChanged, nameof(CameraState));
    }

    /// <inheritdoc />
    public void UpdateCalibrationMatrix(CalibrationMatrix newMatrix)
    {
        // 第一步：验证 newMatrix 不为 null，为 null 时抛出 ArgumentNullException
        ArgumentNullException.ThrowIfNull(newMatrix);

        // 检查是否已释放
        if (_disposed)
        {
            _logger.Warn("AppStateService is disposed, ignoring UpdateCalibrationMatrix");
            return;
        }

        // Same swap and reference check as the other state fields, but there is no typed event for
        // the matrix.
        var oldMatrix = Interlocked.Exchange(ref _calibrationMatrix, newMatrix);
        if (ReferenceEquals(oldMatrix, newMatrix))
            return;

        // CalibrationMatrix 没有独立的变更事件，通过 PropertyChanged 通知 View 层
        _dispatcher.BeginInvoke(() =>
        {
            // Only PropertyChanged is raised, so code that listens only to the typed events does
            // not learn of a new matrix.
            RaisePropertyChanged(nameof(CalibrationMatrix));
        });
    }

    /// <inheritdoc />
    public void UpdateLinkedViewState(LinkedViewState newState)
    {
        ArgumentNullException.ThrowIfNull(newState);
        if (_disposed) { _logger.Warn("AppStateService is disposed, ignoring UpdateLinkedViewState"); return; }
        var oldState = Interlocked.Exchange(ref _linkedViewState, newState);
        if (ReferenceEquals(oldState, newState)) return;
        // Same exchange-and-compare pattern as the other Update methods, written compactly.
        RaiseOnDispatcher(oldState, newState, LinkedViewStateChanged, nameof(LinkedViewState));
    }

    /// <inheritdoc />
    public void UpdateRecipeExecutionState(RecipeExecutionState newState)
    {
        ArgumentNullException.ThrowIfNull(newState);
        if (_disposed) { _logger.Warn("AppStateService is disposed, ignoring UpdateRecipeExecutionState"); return; }
        var oldState = Interlocked.Exchange(ref _recipeExecutionState, newState);
        if (ReferenceEquals(oldState, newState)) return;
        // Nothing in this service sets recipe execution state; it changes only through this
        // method.
        RaiseOnDispatcher(oldState, newState, RecipeExecutionStateChanged, nameof(RecipeExecutionState));
    }

    // ==================== 联动视图命令 | Linked view commands ====================

    /// <inheritdoc />
    public void RequestLinkedView(double pixelX, double pixelY)
    {
        // Read once into a local so a concurrent UpdateCalibrationMatrix cannot swap the matrix
        // between the null check and Transform.
        var calibrationMatrix = _calibrationMatrix;
        if (calibrationMatrix is null)
        {
            _logger.Warn("CalibrationMatrix is not configured, cannot execute linked view request (pixelX={PixelX}, pixelY={PixelY})", pixelX, pixelY);
            // Without a matrix the request is turned into an error on SystemState, copied with
            // HasError and ErrorMessage set; LinkedViewState is not touched and
            // LinkedViewRequested is not raised.
            UpdateSystemState(SystemState with
            {
                HasError = true,
                ErrorMessage = "CalibrationMatrix is not configured, cannot execute linked view request",
            });
            return;
        }

        // Transform maps the pixel to a physical x, y, z, which is used both for the stored state
        // and for the request event.
        var (x, y, z) = calibrationMatrix.Transform(pixelX, pixelY);

        // A new position flagged true and stamped in UTC, so each request is a new reference and
        // always raises LinkedViewStateChanged.
        var newLinkedViewState = new LinkedViewState(
            new PhysicalPosition(x, y, z),
            true,
            DateTime.UtcNow);

        UpdateLinkedViewState(newLinkedViewState);

        // Queued after the LinkedViewStateChanged callback posted by UpdateLinkedViewState at the
        // same default priority, so state handlers run first. The handler is read when the
        // callback runs, not when it is queued.
        _dispatcher.BeginInvoke(() =>
        {
            LinkedViewRequested?.Invoke(this, new LinkedViewRequestEventArgs(x, y, z));
        });
    }

    // ==================== IDisposable ====================

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        // Set before unsubscribing so handlers already running on background threads start
        // ignoring their events.
        _disposed = true;

        // 取消 Prism 事件订阅 | Cancel Prism event subscriptions
        if (_axisStatusChangedToken is not null)
        {
            _eventAggregator.GetEvent<AxisStatusChangedEvent>()
                .Unsubscribe(_axisStatusChangedToken);
        }

        if (_geometryUpdatedToken is not null)
        {
            _eventAggregator.GetEvent<GeometryUpdatedEvent>()
                .Unsubscribe(_geometryUpdatedToken);
        }

        // 取消探测器事件订阅 | Cancel detector event subscriptions
        if (_detectorStatusChangedToken is not null)
        {
            _eventAggregator.GetEvent<BrameVan.Hardware.Detector.Abstractions.Events.StatusChangedEvent>()
                .Unsubscribe(_detectorStatusChangedToken);
        }

        if (_detectorImageCapturedToken is not null)
        {
            _eventAggregator.GetEvent<BrameVan.Hardware.Detector.Abstractions.Events.ImageCapturedEvent>()
                .Unsubscribe(_detectorImageCapturedToken);
        }

        // 取消射线源事件订阅 | Cancel RaySource event subscriptions
        if (_raySourceStatusUpdatedToken is not null)
        {
            _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.StatusUpdatedEvent>()
                .Unsubscribe(_raySourceStatusUpdatedToken);
        }

        if (_raySourceStatusChangedToken is not null)
        {
            _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.RaySourceStatusChangedEvent>()
                .Unsubscribe(_raySourceStatusChangedToken);
        }

        if (_raySourceVariablesConnectedToken is not null)
        {
            _eventAggregator.GetEvent<BrameVan.Hardware.RaySource.Abstractions.Events.VariablesConnectedEvent>()
                .Unsubscribe(_raySourceVariablesConnectedToken);
        }

        // Clearing the events drops subscriber references, but callbacks already queued by
        // RaiseOnDispatcher captured the delegate earlier and will still invoke it.
        MotionStateChanged = null;
        RaySourceStateChanged = null;
        DetectorStateChanged = null;
        SystemStateChanged = null;
        CameraStateChanged = null;
        LinkedViewStateChanged = null;
        RecipeExecutionStateChanged = null;
        LinkedViewRequested = null;
        _logger.Info("AppStateService disposed");
    }

    /// <summary>
    /// The handler is passed in when the update happens, so subscribers added after that point miss
    /// this change even if the callback has not yet run.
    /// </summary>
    private void RaiseOnDispatcher<T>(
        T oldVal, T newVal,
        EventHandler<StateChangedEventArgs<T>>? handler,
        string propertyName)
    {
        // PropertyChanged is raised before the typed event. Only exceptions from typed handlers
        // are caught and logged; an exception from a PropertyChanged handler is not caught here.
        _dispatcher.BeginInvoke(() =>
        {
            RaisePropertyChanged(propertyName);
            try
            {
                handler?.Invoke(this, new StateChangedEventArgs<T>(oldVal, newVal));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "State changed handler failed (property={PropertyName})", propertyName);
            }
        });
    }

    // ==================== 私有方法 | Private methods ====================

    private void SubscribeToExistingServices()
    {
        // Returns true when axes and geometry could be read; the log level is the only difference
        // between the two outcomes.
        if (TryRefreshMotionStateFromHardware("initialization"))
        {
            _logger.Info("AppStateService subscribed to motion hardware state");
            return;
        }

        _logger.Warn("AppStateService could not initialize motion state from hardware");
    }

    /// <summary>
    /// The payload is ignored; any axis change triggers a full re-read of all axes.
    /// </summary>
    private void OnAxisStatusChanged(AxisStatusChangedData axisStatus)
    {
        if (_disposed)
        {
            return;
        }

        TryRefreshMotionStateFromHardware("axis-status-changed");
    }

    private void OnGeometryUpdated(GeometryData geometry)
    {
        if (_disposed)
        {
            return;
        }

        // Stored before the refresh so the snapshot uses this event's FOD, FDD and Magnification
        // instead of querying the control service.
        _latestGeometry = geometry;
        TryRefreshMotionStateFromHardware("geometry-updated");
    }

    private void OnDetectorStatusChanged(DetectorStatus status)
    {
        if (_disposed)
        {
            return;
        }

        // Read before the update so a connected-to-disconnected transition can be detected below.
        var wasConnected = _detectorState?.IsConnected ?? false;

        // 从硬件服务获取探测器参数（需求 3.1, 3.3, 3.10）
        var detectorInfo = string.Empty;
        // Exposure time is always 0 here. DetectorInfo stays empty if GetInfo throws or returns
        // null; a MaxWidth and MaxHeight of 3072 give "3072x3072".
        var exposureTimeMs = 0.0;
        try
        {
            var info = _detectorService.GetInfo();
            if (info is not null)
            {
                detectorInfo = $"{info.MaxWidth}x{info.MaxHeight}";
            }
        }
        catch
        {
            // 获取探测器参数失败不影响状态更新 | Failed to get detector info doesn't affect status update
        }

        // Any status other than NotLinked or Error counts as connected, and only Acquiring counts
        // as acquiring.
        var isConnected = status != DetectorStatus.NotLinked && status != DetectorStatus.Error;
        var isAcquiring = status == DetectorStatus.Acquiring;

        var newDetectorState = new DetectorState(
            IsConnected: isConnected,
            IsAcquiring: isAcquiring,
            ExposureTimeMs: exposureTimeMs,
            DetectorInfo: detectorInfo);

        UpdateDetectorState(newDetectorState);

        _logger.Info("探测器状态已同步：{Status} → IsConnected={IsConnected} IsAcquiring={IsAcquiring} | Detector state synced: {Status} → IsConnected={IsConnected} IsAcquiring={IsAcquiring}",
            status, isConnected, isAcquiring);

        // Published only on a transition: after the first Error, wasConnected is false, so
        // repeated Error events do not publish again.
        if (wasConnected && !isConnected)
        {
            _eventAggregator.GetEvent<BrameVan.Events.DetectorDisconnectedEvent>().Publish();
            _logger.Warn("探测器已断连，发布 DetectorDisconnectedEvent | Detector disconnected, publishing DetectorDisconnectedEvent");
        }
    }

    private void OnDetectorImageCaptured(ImageCapturedEventArgs args)
    {
        // Frames without ImageData are ignored, leaving the previous frame in place.
        if (_disposed || args?.ImageData is null)
        {
            return;
        }

        // The volatile write lets LatestDetectorFrame readers see the newest reference without a
        // lock; no change event is raised for frames.
        _latestDetectorFrame = args;
    }

    private void OnRaySourceStatusUpdated(SystemStatusData data)
    {
        if (_disposed || data is null)
        {
            return;
        }

        // 功率计算：管电压 × 管电流 / 1000 = 功率(W) | Power calculation: tube voltage × tube current / 1000 = power(W)
        var power = data.ActualVoltage * data.ActualCurrent / 1000.0;

        // For ActualVoltage 80 and ActualCurrent 500, power is 80 × 500 / 1000 = 40. IsOn comes
        // from the status data, so an update can also switch the beam flag.
        var newRaySourceState = new RaySourceState(
            IsOn: data.IsXRayOn,
            Voltage: data.ActualVoltage,
            Power: power);

        // Taken so a concurrent status change cannot read the old state and write back stale
        // voltage and power over this update.
        lock (_raySourceEventLock)
        {
            UpdateRaySourceState(newRaySourceState);
        }
    }

    private void OnRaySourceStatusChanged(RaySourceStatus status)
    {
        if (_disposed)
        {
            return;
        }

        // The beam is on while the source is open or warming up; Closed sets it to false.
        var isOn = status == RaySourceStatus.Opened || status == RaySourceStatus.WarmUp;
        // Reading the state and writing it back share a lock with status updates, so an update's
        // fresh voltage and power are not overwritten with older ones.
        lock (_raySourceEventLock)
        {
            var current = _raySourceState;

            // No change in IsOn means no update and no event; for example, WarmUp followed by
            // Opened both give true, so the second is ignored.
            if (current.IsOn == isOn)
                return;

            // Keeps voltage and power from the latest status update and changes only the on flag.
            UpdateRaySourceState(new RaySourceState(isOn, current.Voltage, current.Power));
        }

        // Logged outside the lock and only when IsOn actually changed.
        _logger.Info("射线源状态变更：{Status} → IsOn={IsOn} | RaySource status changed: {Status} → IsOn={IsOn}",
            status, isOn);
    }

    private void OnRaySourceVariablesConnected(bool isConnected)
    {
        if (_disposed)
        {
            return;
        }

        // On disconnect the whole ray-source state returns to Default without taking the lock, so
        // a status update running at the same moment can overwrite the reset.
        if (!isConnected)
        {
            // PVI 变量断联时重置 RaySourceState 为默认值 | Reset RaySourceState on PVI disconnect
            UpdateRaySourceState(RaySourceState.Default);
            _logger.Warn("射线源 PVI 变量已断开，RaySourceState 已重置 | RaySource PVI variables disconnected, RaySourceState reset");
        }
        else
        {
            _logger.Info("射线源 PVI 变量已连接 | RaySource PVI variables connected");
        }
    }

    private bool TryRefreshMotionStateFromHardware(string reason)
    {
        try
        {
            // Geometry is fetched from the service only while nothing is cached; later refreshes
            // reuse the cache until a geometry event replaces it.
            if (_latestGeometry is null)
            {
                var geometry = _motionControlService.GetCurrentGeometry();
                _latestGeometry = new GeometryData(geometry.FOD, geometry.FDD, geometry.Magnification);
            }

            // Any exception from the geometry call or an axis read is caught below, leaving
            // MotionState unchanged and returning false.
            SetMotionState(BuildMotionStateSnapshot(_latestGeometry));
            return true;
        }
        catch (Exception ex)
        {
            // The message is logged as a warning and the full exception as an error, both tagged
            // with the caller's reason.
            _logger.Warn(
                "Failed to refresh motion state from hardware during {Reason}: {Message}",
                reason,
                ex.Message);
            _logger.Error(ex, "Motion state refresh exception during {Reason}", reason);
            return false;
        }
    }

    private MotionState BuildMotionStateSnapshot(GeometryData? geometry)
    {
        // All four linear and three rotary axes are read live each time. The CT and source fields
        // are fixed at 0, and a null geometry gives 0 for FDD, FOD and Magnification.
        var x = _motionSystem.GetLinearAxis(AxisId.X);
        var y = _motionSystem.GetLinearAxis(AxisId.Y);
        var z = _motionSystem.GetLinearAxis(AxisId.Z);
        var xray = _motionSystem.GetLinearAxis(AxisId.XRay);
        var imagingAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.ImagingAngle);
        var detectorTilt = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorTilt);
        var sampleRotation = _motionSystem.GetRotaryAxis(RotaryAxisId.SampleRotation);

        // A new object is built on every call, so SetMotionState always raises MotionStateChanged
        // even when no axis has moved.
        return new MotionState(
            XPosition: x.ActualPosition,
            YPosition: y.ActualPosition,
            ZPosition: z.ActualPosition,
            XRayPosition: xray.ActualPosition,
            ImagingAngleRotation: imagingAngle.ActualAngle,
            Fdd: geometry?.FDD ?? 0,
            CTVoltage: 0,
            CTCurrent: 0,
            CTPower: 0,
            CTFilament: 0,
            XRayVoltage: 0,
            XRayCurrent: 0,
            DetectorTiltRotation: detectorTilt.ActualAngle,
            SampleRotation: sampleRotation.ActualAngle,
            Fod: geometry?.FOD ?? 0,
            Magnification: geometry?.Magnification ?? 0,
            SourceVoltage: 0,
            SourceCurrent: 0);
    }

    /// <summary>
    /// There is no disposed check here; UpdateMotionState and the axis and geometry handlers check
    /// before calling, and the constructor path runs before Dispose is possible.
    /// </summary>
    private void SetMotionState(MotionState newState)
    {
        var oldState = Interlocked.Exchange(ref _motionState, newState);
        if (ReferenceEquals(oldState, newState))
        {
            return;
        }

        RaiseOnDispatcher(oldState, newState, MotionStateChanged, nameof(MotionState));
    }

}
