/*
 * Mirrors the main viewport service into bindable properties for the detector image panel: the
 * current image, the realtime display flag, the CNC running flag and the display info text. The
 * service's StateChanged event can arrive off the UI thread, so refreshes are queued on the
 * application dispatcher. Measurement-tool changes arrive through the event aggregator on the UI
 * thread. ImageInfo is shared between the viewport's display info and the active measurement
 * prompt, and viewport refreshes leave it alone while a measurement mode is active. Detector
 * connection comes from the app-state service and decides, together with the CNC flag, whether the
 * animated switch is enabled.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using BrameVan.Services;
using BrameVan.Events;
using BrameVan.Services.AppState;
using BrameVan.Services.MainViewport;

namespace BrameVan.ViewModels
{
    /// <summary>
    /// 视口面板 ViewModel — 管理检测图像显示区域。
    /// </summary>
    public class ViewportPanelViewModel : BindableBase
    {
        private readonly ILoggerService _logger;
        private readonly IMainViewportService _mainViewportService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAppStateService _appStateService;

        /// <summary>探测器图像源。</summary>
        private ImageSource _imageSource;

        /// <summary>图像信息文字。</summary>
        private string _imageInfo = "等待探测器图像...";

        /// <summary>当前激活的测量工具模式。</summary>
        private MeasurementToolMode _currentMeasurementMode = MeasurementToolMode.None;

        /// <summary>测量起始点。</summary>
        private Point? _measurePoint1;

        /// <summary>测量结束点。</summary>
        private Point? _measurePoint2;

        /// <summary>测量结果文字。</summary>
        private string _measurementResult;

        /// <summary>
        /// No public property wraps this CNC flag. It is refreshed only in UpdateFromState and read
        /// by IsAnimatedSwitchEnabled and the disconnect warning.
        /// </summary>
        private bool _isRealtimeEnabled;
        private bool _isCncRunning;

        /// <summary>探测器是否已连接。</summary>
        private bool _isDetectorConnected = true;

        public ViewportPanelViewModel(
            IMainViewportService mainViewportService,
            IEventAggregator eventAggregator,
            IAppStateService appStateService,
            ILoggerService logger)
        {
            _mainViewportService = mainViewportService
                ?? throw new ArgumentNullException(nameof(mainViewportService));
            _eventAggregator = eventAggregator
                ?? throw new ArgumentNullException(nameof(eventAggregator));
            _appStateService = appStateService
                ?? throw new ArgumentNullException(nameof(appStateService));
            // The null-conditional call lets a null logger reach the throw instead of failing
            // inside ForModule.
            _logger = logger?.ForModule<ViewportPanelViewModel>()
                ?? throw new ArgumentNullException(nameof(logger));

            // 测量取消命令
            CancelMeasurementCommand = new DelegateCommand(ExecuteCancelMeasurement);
            // Toggling goes through the property setter, so the service is told about the new
            // value.
            ToggleRealtimeCommand = new DelegateCommand(() => IsRealtimeEnabled = !IsRealtimeEnabled);

            _mainViewportService.StateChanged += OnMainViewportStateChanged;

            // 订阅测量工具切换事件
            _eventAggregator.GetEvent<MeasurementToolEvent>()
                .Subscribe(OnMeasurementToolActivated, ThreadOption.UIThread);

            // 订阅探测器状态变更事件
            _appStateService.DetectorStateChanged += OnDetectorStateChanged;

            // 订阅探测器断开通知事件
            _eventAggregator.GetEvent<DetectorDisconnectedEvent>()
                .Subscribe(OnDetectorDisconnectedForUI, ThreadOption.UIThread);

            // The initial sync fills every property without waiting for a first event. updateInfo
            // is true because no measurement mode is active yet.
            UpdateFromState(updateInfo: true);
        }

        /// <summary>图像源。</summary>
        public ImageSource ImageSource
        {
            get => _imageSource;
            set => SetProperty(ref _imageSource, value);
        }

        /// <summary>图像信息文字。</summary>
        public string ImageInfo
        {
            get => _imageInfo;
            set => SetProperty(ref _imageInfo, value);
        }

        /// <summary>实时显示开关。</summary>
        public bool IsRealtimeEnabled
        {
            get => _isRealtimeEnabled;
            set
            {
                // Only changes made through this setter reach the service. UpdateFromState writes
                // the backing field directly, so a value read from the service is not sent back to
                // it.
                if (SetProperty(ref _isRealtimeEnabled, value))
                {
                    _mainViewportService.SetRealtimeDisplayEnabled(value);
                }
            }
        }

        /// <summary>探测器连接状态。</summary>
        public bool IsDetectorConnected
        {
            get => _isDetectorConnected;
            private set
            {
                if (SetProperty(ref _isDetectorConnected, value))
                {
                    // The derived property has no backing field, so its change notification is
                    // raised by hand.
                    RaisePropertyChanged(nameof(IsAnimatedSwitchEnabled));
                }
            }
        }

        /// <summary>动画开关可用性：探测器已连接且 CNC 未运行。</summary>
        public bool IsAnimatedSwitchEnabled => IsDetectorConnected && !_isCncRunning;

        /// <summary>当前测量工具模式。</summary>
        public MeasurementToolMode CurrentMeasurementMode
        {
            get => _currentMeasurementMode;
            set
            {
                if (SetProperty(ref _currentMeasurementMode, value))
                {
                    // Both derived properties depend only on the mode.
                    RaisePropertyChanged(nameof(IsMeasuring));
                    RaisePropertyChanged(nameof(MeasurementModeText));
                }
            }
        }

        /// <summary>是否处于测量模式。</summary>
        public bool IsMeasuring => CurrentMeasurementMode != MeasurementToolMode.None;

        /// <summary>测量模式显示文字。</summary>
        public string MeasurementModeText => CurrentMeasurementMode switch
        {
            MeasurementToolMode.PointDistance => "点点距测量 - 请在图像上点击第一个点",
            MeasurementToolMode.PointLineDistance => "点线距测量 - 请按工具提示继续操作",
            MeasurementToolMode.Angle => "角度测量 - 功能待接入",
            MeasurementToolMode.ThroughHoleFillRate => "通孔填锡率测量 - 功能待接入",
            MeasurementToolMode.BubbleMeasure => "气泡测量 - 请在图像上拖出矩形区域",
            _ => string.Empty
        };

        /// <summary>测量起始点。</summary>
        public Point? MeasurePoint1
        {
            get => _measurePoint1;
            set => SetProperty(ref _measurePoint1, value);
        }

        /// <summary>测量结束点。</summary>
        public Point? MeasurePoint2
        {
            get => _measurePoint2;
            set => SetProperty(ref _measurePoint2, value);
        }

        /// <summary>测量结果文字。</summary>
        public string MeasurementResult
        {
            get => _measurementResult;
            set => SetProperty(ref _measurementResult, value);
        }

        /// <summary>取消测量命令。</summary>
        public DelegateCommand CancelMeasurementCommand { get; }
        public DelegateCommand ToggleRealtimeCommand { get; }

        /// <summary>重置测量状态（清除测量点）。</summary>
        public void ResetMeasurementState()
        {
            // Clears both points and the result. Display info is restored only when no mode is
            // active; otherwise the measurement prompt stays.
            MeasurePoint1 = null;
            MeasurePoint2 = null;
            MeasurementResult = null;

            if (CurrentMeasurementMode == MeasurementToolMode.None)
            {
                ImageInfo = _mainViewportService.CurrentDisplayInfo;
            }
        }

        /// <summary>
        /// 执行测量取消 — 发布 None 模式事件。
        /// </summary>
        private void ExecuteCancelMeasurement()
        {
            _eventAggregator.GetEvent<MeasurementToolEvent>().Publish(MeasurementToolMode.None);
            // The None handler runs on the UI thread, later than this when Publish is called there,
            // and sets the display info; the text is posted after it, so it is what stays shown.
            var uiContext = System.Threading.SynchronizationContext.Current;
            if (uiContext == null) ImageInfo = "测量已取消";
            else uiContext.Post(_ => ImageInfo = "测量已取消", null);
        }

        /// <summary>
        /// 测量工具模式切换回调 — 订阅 MeasurementToolEvent。
        /// </summary>
        private void OnMeasurementToolActivated(MeasurementToolMode mode)
        {
            // The mode is set before ResetMeasurementState so that its None check sees the new
            // mode.
            CurrentMeasurementMode = mode;
            ResetMeasurementState();

            if (mode == MeasurementToolMode.None)
            {
                ImageInfo = _mainViewportService.CurrentDisplayInfo;
            }
            else
            {
                ImageInfo = MeasurementModeText;
            }

            _logger.Info("测量工具模式切换: {Mode}", mode);
        }

        /// <summary>视口服务状态变化。</summary>
        private void OnMainViewportStateChanged(object sender, EventArgs e)
        {
            try
            {
                // Without an application or dispatcher the refresh is skipped. The catch only
                // covers queuing, because UpdateFromState runs later on the dispatcher. While
                // measuring, updateInfo is false, so a new frame replaces the image but not the
                // prompt text.
                Application.Current?.Dispatcher?.BeginInvoke(
                    () => UpdateFromState(updateInfo: CurrentMeasurementMode == MeasurementToolMode.None));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "刷新主界面实时图像失败");
            }
        }

        /// <summary>从视口服务同步状态。</summary>
        private void UpdateFromState(bool updateInfo)
        {
            ImageSource = _mainViewportService.CurrentDisplayImage;

            // The fields are assigned directly to bypass the setters, so property-changed is
            // raised manually for each one.
            _isRealtimeEnabled = _mainViewportService.IsRealtimeDisplayEnabled;
            RaisePropertyChanged(nameof(IsRealtimeEnabled));
            _isCncRunning = _mainViewportService.IsCncRunning;
            RaisePropertyChanged(nameof(IsAnimatedSwitchEnabled));

            if (updateInfo)
            {
                ImageInfo = _mainViewportService.CurrentDisplayInfo;
            }
        }

        /// <summary>探测器状态变更回调。</summary>
        private void OnDetectorStateChanged(object sender, StateChangedEventArgs<Models.DetectorState> e)
        {
            // The flag is set on the UI thread, so its IsAnimatedSwitchEnabled notification
            // reaches bindings there. If there is no application, the update is dropped.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                IsDetectorConnected = e.NewValue.IsConnected;
            }));
        }

        /// <summary>探测器断开 UI 通知 — 警告消息框。</summary>
        private void OnDetectorDisconnectedForUI()
        {
            // The UI-thread subscription allows showing the message box directly. It appears only
            // if the last synced CNC state was running; a disconnect while idle shows nothing.
            if (_isCncRunning)
            {
                System.Windows.MessageBox.Show(
                    "Detector disconnected, CNC has been automatically stopped. Please check the detector connection before continuing.",
                    "Detector Disconnected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
