/*
 * Drives a camera panel. It exposes the live image, connection state, grab state and camera
 * parameters as bindable properties, and turns user commands into camera controller calls.
 * OnCameraReady or ConnectCamera subscribes to the controller's image, error and connection-lost
 * events. StartGrab then begins acquisition, and when live view is on, one software trigger starts
 * a loop in which each grabbed frame requests the next. Frames are converted on the event thread
 * and handed to the UI through the application dispatcher, and each connection or grab change is
 * pushed to the app-state service. Dispose sets a flag that turns in-flight handlers and queued UI
 * updates into no-ops, then unsubscribes and closes the camera.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Serilog;
using XP.Camera;
using BrameVan.Services.AppState;

namespace BrameVan.ViewModels
{
    /// <summary>
    /// 导航条属性面板 ViewModel — 管理相机实时图像与相机参数。
    /// </summary>
    public class NavigationPropertyPanelViewModel : BindableBase, IDisposable
    {
        private static readonly ILogger _logger =
            Log.ForContext<NavigationPropertyPanelViewModel>();

        #region Dependencies

        /// <summary>
        /// Every operation here uses this one controller, and Dispose closes it, so disposing this
        /// view model ends the camera session.
        /// </summary>
        private readonly ICameraController _camera;
        /// <summary>
        /// Receives a CameraState snapshot from SyncCameraStateToAppState after each connection or
        /// grab change.
        /// </summary>
        private readonly IAppStateService _appStateService;

        /// <summary>Live View 是否正在持续采集。</summary>
        private volatile bool _liveViewRunning;

        /// <summary>标记是否已释放。</summary>
        private bool _disposed;

        #endregion

        #region Fields

        /// <summary>
        /// Loaded once in the constructor and shown whenever the live image is null.
        /// </summary>
        private BitmapSource _defaultImageSource;
        /// <summary>
        /// Set to null on disconnect or connection loss, which makes CameraImageSource return the
        /// default image again.
        /// </summary>
        private BitmapSource _cameraImageSource;
        private bool _isCameraConnected;
        private bool _isCameraGrabbing;
        private bool _isLiveViewEnabled;
        private string _cameraStatusText = "未连接";
        private string _cameraPixelCoord = "";
        private double _exposureTime;
        private double _gainValue;
        private int _imageWidth;
        private int _imageHeight;
        /// <summary>
        /// Holds this initial value until RefreshCameraParams reads the camera's actual format.
        /// </summary>
        private string _selectedPixelFormat = "Mono8";

        #endregion

        #region Existing Properties

        /// <summary>默认图像（无相机连接 / 无探测器）。</summary>
        public BitmapSource DefaultImageSource
        {
            get => _defaultImageSource;
            set => SetProperty(ref _defaultImageSource, value);
        }

        /// <summary>相机实时图像。</summary>
        public BitmapSource CameraImageSource
        {
            // A cleared live image falls back to the default icon, so the panel shows that icon
            // rather than nothing.
            get => _cameraImageSource ?? _defaultImageSource;
            set => SetProperty(ref _cameraImageSource, value);
        }

        /// <summary>相机是否已连接。</summary>
        public bool IsCameraConnected
        {
            get => _isCameraConnected;
            set
            {
                // The can-execute check of every command reads this flag, so all eleven commands
                // are asked to re-query. SetProperty returns false for an unchanged value, which
                // skips these calls.
                if (SetProperty(ref _isCameraConnected, value))
                {
                    ConnectCameraCommand.RaiseCanExecuteChanged();
                    DisconnectCameraCommand.RaiseCanExecuteChanged();
                    StartGrabCommand.RaiseCanExecuteChanged();
                    StopGrabCommand.RaiseCanExecuteChanged();
                    ApplyExposureCommand.RaiseCanExecuteChanged();
                    ApplyGainCommand.RaiseCanExecuteChanged();
                    ApplyWidthCommand.RaiseCanExecuteChanged();
                    ApplyHeightCommand.RaiseCanExecuteChanged();
                    ApplyPixelFormatCommand.RaiseCanExecuteChanged();
                    RefreshCameraParamsCommand.RaiseCanExecuteChanged();
                    OpenCameraSettingsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>相机是否正在采集。</summary>
        public bool IsCameraGrabbing
        {
            get => _isCameraGrabbing;
            set
            {
                // Only the start and stop grab commands read this flag in their can-execute
                // checks.
                if (SetProperty(ref _isCameraGrabbing, value))
                {
                    StartGrabCommand.RaiseCanExecuteChanged();
                    StopGrabCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>相机状态显示文字。</summary>
        public string CameraStatusText
        {
            get => _cameraStatusText;
            set => SetProperty(ref _cameraStatusText, value);
        }

        /// <summary>是否开启实时采图。开启后自动循环软触发采集并显示。</summary>
        public bool IsLiveViewEnabled
        {
            get => _isLiveViewEnabled;
            set
            {
                // Only a real change starts or stops the loop, so setting true while it is already
                // true sends no extra trigger.
                if (SetProperty(ref _isLiveViewEnabled, value))
                {
                    // StartLiveView returns without triggering if the camera is not grabbing. The
                    // flag stays true, and StartGrab starts the loop later.
                    if (value) StartLiveView();
                    else StopLiveView();
                }
            }
        }

        /// <summary>鼠标在相机图像上的实际像素坐标，空字符串表示不显示。</summary>
        public string CameraPixelCoord
        {
            get => _cameraPixelCoord;
            set => SetProperty(ref _cameraPixelCoord, value);
        }

        #endregion

        #region Camera Parameters

        /// <summary>曝光时间（微秒）。</summary>
        public double ExposureTime
        {
            get => _exposureTime;
            set => SetProperty(ref _exposureTime, value);
        }

        /// <summary>增益值。</summary>
        public double GainValue
        {
            get => _gainValue;
            set => SetProperty(ref _gainValue, value);
        }

        /// <summary>图像宽度（像素）。</summary>
        public int ImageWidth
        {
            get => _imageWidth;
            set => SetProperty(ref _imageWidth, value);
        }

        /// <summary>图像高度（像素）。</summary>
        public int ImageHeight
        {
            get => _imageHeight;
            set => SetProperty(ref _imageHeight, value);
        }

        /// <summary>可选图像格式列表。</summary>
        public ObservableCollection<string> PixelFormatOptions { get; } = new()
        {
            "Mono8",
            "BGR8",
            "BGRA8"
        };

        /// <summary>当前选中的图像格式。</summary>
        public string SelectedPixelFormat
        {
            get => _selectedPixelFormat;
            set => SetProperty(ref _selectedPixelFormat, value);
        }

        #endregion

        #region Commands

        public DelegateCommand ConnectCameraCommand { get; }
        public DelegateCommand DisconnectCameraCommand { get; }
        public DelegateCommand StartGrabCommand { get; }
        public DelegateCommand StopGrabCommand { get; }
        public DelegateCommand ApplyExposureCommand { get; }
        public DelegateCommand ApplyGainCommand { get; }
        public DelegateCommand ApplyWidthCommand { get; }
        public DelegateCommand ApplyHeightCommand { get; }
        public DelegateCommand ApplyPixelFormatCommand { get; }
        public DelegateCommand RefreshCameraParamsCommand { get; }
        public DelegateCommand OpenCameraSettingsCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数 — 通过构造函数注入相机控制器。
        /// </summary>
        public NavigationPropertyPanelViewModel(
            ICameraController camera,
            IAppStateService appStateService)
        {
            _camera = camera ?? throw new ArgumentNullException(nameof(camera));
            _appStateService = appStateService ?? throw new ArgumentNullException(nameof(appStateService));

            // 初始化命令
            ConnectCameraCommand = new DelegateCommand(ConnectCamera, () => !IsCameraConnected);
            DisconnectCameraCommand = new DelegateCommand(DisconnectCamera, () => IsCameraConnected);
            // Start requires a connection and no grab in progress, while Stop needs only an active
            // grab.
            StartGrabCommand = new DelegateCommand(StartGrab, () => IsCameraConnected && !IsCameraGrabbing);
            StopGrabCommand = new DelegateCommand(StopGrab, () => IsCameraGrabbing);
            // Each Apply command reads the current bound value when it executes and routes through
            // ApplyCameraParam, so a rejected value appears as status text instead of throwing out
            // of the command.
            ApplyExposureCommand = new DelegateCommand(() => ApplyCameraParam(() => _camera.SetExposureTime(ExposureTime)), () => IsCameraConnected);
            ApplyGainCommand = new DelegateCommand(() => ApplyCameraParam(() => _camera.SetGain(GainValue)), () => IsCameraConnected);
            ApplyWidthCommand = new DelegateCommand(() => ApplyCameraParam(() => _camera.SetWidth(ImageWidth)), () => IsCameraConnected);
            ApplyHeightCommand = new DelegateCommand(() => ApplyCameraParam(() => _camera.SetHeight(ImageHeight)), () => IsCameraConnected);
            ApplyPixelFormatCommand = new DelegateCommand(() => ApplyCameraParam(() => _camera.SetPixelFormat(SelectedPixelFormat)), () => IsCameraConnected);
            RefreshCameraParamsCommand = new DelegateCommand(RefreshCameraParams, () => IsCameraConnected);
            OpenCameraSettingsCommand = new DelegateCommand(OpenCameraSettings, () => IsCameraConnected);

            // 加载默认图标
            _defaultImageSource = new BitmapImage(
                new Uri("pack://application:,,,/Assets/Icons/NoCamera.png"));
            // Starting with the default as the live image shows the no-camera icon until the first
            // frame arrives.
            _cameraImageSource = _defaultImageSource;
            // This text stays until OnCameraReady or ConnectCamera replaces it.
            CameraStatusText = "正在检索相机...";
        }

        #endregion

        #region Camera Operations

        /// <summary>
        /// 相机已就绪的通知。
        /// </summary>
        public void OnCameraReady()
        {
            // Used when the controller was opened elsewhere. If it is not connected, nothing is
            // subscribed and the panel stays disconnected.
            if (!_camera.IsConnected) { CameraStatusText = "未检测到相机"; return; }
            _camera.ImageGrabbed += OnCameraImageGrabbed;
            _camera.GrabError += OnCameraGrabError;
            _camera.ConnectionLost += OnCameraConnectionLost;
            IsCameraConnected = true;
            CameraStatusText = "已连接";
            // Parameters are read and state is published before grabbing. Live view is enabled
            // last because StartLiveView needs IsCameraGrabbing already set to true by StartGrab.
            RefreshCameraParams();
            SyncCameraStateToAppState();
            StartGrab();
            IsLiveViewEnabled = true;
        }

        /// <summary>连接相机（用户手动触发）。</summary>
        private void ConnectCamera()
        {
            try
            {
                // Removing before adding prevents a second attachment when the command runs again.
                // Removing a handler that is not attached has no effect.
                _camera.ImageGrabbed -= OnCameraImageGrabbed;
                _camera.GrabError -= OnCameraGrabError;
                _camera.ConnectionLost -= OnCameraConnectionLost;

                _camera.ImageGrabbed += OnCameraImageGrabbed;
                _camera.GrabError += OnCameraGrabError;
                _camera.ConnectionLost += OnCameraConnectionLost;

                // Open supplies the model and serial shown in the status text. If it throws, the
                // catch marks the panel disconnected, and the handlers attached above remain
                // attached.
                var cameraInfo = _camera.Open();
                IsCameraConnected = true;
                CameraStatusText = $"已连接: {cameraInfo.ModelName} (SN: {cameraInfo.SerialNumber})";
                _logger.Information("Camera connected: {ModelName}", cameraInfo.ModelName);

                RefreshCameraParams();
                SyncCameraStateToAppState();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to connect camera");
                CameraStatusText = $"连接失败: {ex.Message}";
                IsCameraConnected = false;
                // The failed state is published to the app-state service as well as shown locally.
                SyncCameraStateToAppState();
            }
        }

        /// <summary>断开相机。</summary>
        private void DisconnectCamera()
        {
            try
            {
                // Live view is cleared before Close, so a frame arriving during shutdown sends no
                // further trigger. A failure in either call is logged, and the cleanup below still
                // runs.
                try { IsLiveViewEnabled = false; _camera.Close(); }
                catch (Exception ex) { _logger.Error(ex, "Failed to disconnect camera"); }
            }
            finally
            {
                // The finally block resets the panel whatever Close did. It detaches the handlers,
                // clears the flags and nulls the live image so the default icon shows.
                _camera.ImageGrabbed -= OnCameraImageGrabbed;
                _camera.GrabError -= OnCameraGrabError;
                _camera.ConnectionLost -= OnCameraConnectionLost;

                IsCameraConnected = false;
                IsCameraGrabbing = false;
                CameraStatusText = "未连接";
                CameraImageSource = null;
                SyncCameraStateToAppState();
                _logger.Information("Camera disconnected");
            }
        }

        /// <summary>开始采集。</summary>
        private void StartGrab()
        {
            try
            {
                // If StartGrabbing throws, IsCameraGrabbing keeps its old value and only the
                // status text reports the failure.
                _camera.StartGrabbing();
                IsCameraGrabbing = true;
                CameraStatusText = "采集中...";
                SyncCameraStateToAppState();

                // 触发 Live View
                if (IsLiveViewEnabled)
                {
                    // If live view was switched on before grabbing, the setter's StartLiveView
                    // returned early, so the loop starts here instead.
                    StartLiveView();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start grabbing");
                CameraStatusText = $"采集失败: {ex.Message}";
            }
        }

        /// <summary>停止采集。</summary>
        private void StopGrab()
        {
            try
            {
                // Live view is turned off first so the grab handler stops re-triggering before
                // acquisition ends.
                IsLiveViewEnabled = false;
                // If StopGrabbing throws, live view is already off but IsCameraGrabbing stays
                // true.
                _camera.StopGrabbing();
                IsCameraGrabbing = false;
                CameraStatusText = "已停止采集";
                SyncCameraStateToAppState();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop grabbing");
            }
        }

        /// <summary>开启实时采图循环。</summary>
        private void StartLiveView()
        {
            // Software triggers are sent only while acquisition runs. The caller's
            // IsLiveViewEnabled flag is left unchanged.
            if (!IsCameraGrabbing) return;
            // This flag is volatile because it is written here on the UI thread and read in
            // OnCameraImageGrabbed on the thread that raises camera events.
            _liveViewRunning = true;
            CameraStatusText = "实时采集中...";
            // 立即触发第一帧，之后在 OnCameraImageGrabbed 中续触发
            try { _camera.ExecuteSoftwareTrigger(); }
            catch (Exception ex) { _logger.Error(ex, "Live view trigger failed"); }
        }

        /// <summary>停止实时采图循环。</summary>
        private void StopLiveView()
        {
            // The frame already requested may still arrive; after it, the grab handler sends no
            // further trigger.
            _liveViewRunning = false;
            // The status returns to the plain grabbing text only if acquisition continues.
            if (IsCameraGrabbing) CameraStatusText = "采集中...";
        }

        /// <summary>刷新相机参数（从相机读取）。</summary>
        private void RefreshCameraParams()
        {
            try
            {
                // A failed read skips the rest. Values read before it keep their new values, and
                // later ones keep their previous values.
                ExposureTime = _camera.GetExposureTime();
                GainValue = _camera.GetGain();
                ImageWidth = _camera.GetWidth();
                ImageHeight = _camera.GetHeight();
                SelectedPixelFormat = _camera.GetPixelFormat();
                _logger.Information("Camera parameters refreshed");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to read camera parameters");
                CameraStatusText = $"读取参数失败: {ex.Message}";
            }
        }

        /// <summary>通用参数应用方法。</summary>
        private void ApplyCameraParam(Action action)
        {
            try
            {
                // A controller exception is caught here, so a rejected value stays in the bound
                // property without being applied. RefreshCameraParams can read the camera's actual
                // value back.
                action();
                _logger.Information("Camera parameter applied");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to apply camera parameter");
                CameraStatusText = $"设置参数失败: {ex.Message}";
            }
        }

        /// <summary>打开相机参数设置对话框（非模态）。</summary>
        private void OpenCameraSettings()
        {
            // Reading first lets the dialog, which receives this view model, open with the
            // camera's current values.
            RefreshCameraParams();
            var dialog = new Views.CameraSettingsWindow(this);
            // Show returns at once, so the panel stays usable while the dialog, bound to the same
            // properties, is open.
            dialog.Owner = Application.Current.MainWindow;
            dialog.Show();
        }

        /// <summary>相机采图事件处理 — 持续触发新采集实现连续显示。</summary>
        private void OnCameraImageGrabbed(object sender, ImageGrabbedEventArgs e)
        {
            // Frames can still arrive after Dispose until the controller stops, and this check
            // turns them into no-ops.
            if (_disposed) return;
            try
            {
                // 纯 CPU 转换在后台线程完成
                var bitmap = PixelConverter.ToBitmapSource(e.PixelData, e.Width, e.Height, e.PixelFormat);

                // UI 更新（Application.Current 防止退出时竞态）
                var app = Application.Current;
                // During shutdown Application.Current can be null. The re-trigger in finally
                // checks it too, so the loop also ends here.
                if (app == null) return;
                app.Dispatcher.BeginInvoke(() =>
                {
                    // _disposed is checked again because the dispatcher may run this after
                    // Dispose.
                    if (!_disposed) CameraImageSource = bitmap;
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                if (!_disposed) _logger.Error(ex, "Failed to process camera image");
            }
            finally
            {
                // Live View 循环：仅在开启时续触发，转换失败的帧之后也续触发
                if (_liveViewRunning && !_disposed && Application.Current != null)
                {
                    // Re-triggering from inside the grab handler is what keeps live view going:
                    // each frame, converted or not, asks for the next one, so the loop stops after
                    // the frame in flight once _liveViewRunning is cleared. If this trigger throws,
                    // it is logged and no further frames are requested until live view is started
                    // again.
                    try { _camera.ExecuteSoftwareTrigger(); }
                    catch (Exception ex) { _logger.Error(ex, "Failed to process camera image"); }
                }
            }
        }

        /// <summary>相机采图错误事件处理。</summary>
        private void OnCameraGrabError(object sender, GrabErrorEventArgs e)
        {
            // The error is logged at once on the event thread, and only the status text waits for
            // the dispatcher.
            _logger.Error("Camera grab error: [{ErrorCode}] {ErrorDescription}",
                e.ErrorCode, e.ErrorDescription);

            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(() =>
            {
                if (!_disposed) CameraStatusText = $"采集错误: {e.ErrorDescription}";
            });
        }

        /// <summary>相机连接断开事件处理 — 自动清理 UI 状态。</summary>
        private void OnCameraConnectionLost(object sender, EventArgs e)
        {
            _logger.Warning("Camera connection lost");
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(() =>
            {
                // Updates queued before Dispose but run after it are dropped.
                if (_disposed) return;
                // This mirrors the reset in DisconnectCamera but neither calls Close nor detaches
                // the handlers.
                IsCameraConnected = false;
                IsCameraGrabbing = false;
                CameraStatusText = "连接已断开";
                CameraImageSource = null;
                SyncCameraStateToAppState();
            });
        }

        /// <summary>统一同步相机状态到 AppStateService。</summary>
        private void SyncCameraStateToAppState()
        {
            if (_appStateService == null) return;
            // The snapshot always carries a null LiveImage and an ExposureMs of 0. Width and
            // height are the last values read while connected and 0 otherwise, so a connected 1280
            // by 1024 camera reports 0 by 0 after a disconnect.
            _appStateService.UpdateCameraState(new Models.CameraState(
                IsConnected: IsCameraConnected,
                IsGrabbing: IsCameraGrabbing,
                LiveImage: null,
                Width: IsCameraConnected ? ImageWidth : 0,
                Height: IsCameraConnected ? ImageHeight : 0,
                ExposureMs: 0));
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// 释放资源：取消事件订阅并关闭相机。
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return here, so this method closes the camera at most once.
            if (_disposed) return;
            // Setting this first lets handlers on other threads and queued dispatcher actions see
            // it and skip their work.
            _disposed = true;

            _liveViewRunning = false;
            _camera.ImageGrabbed -= OnCameraImageGrabbed;
            _camera.GrabError -= OnCameraGrabError;
            _camera.ConnectionLost -= OnCameraConnectionLost;

            // Each call is wrapped separately, so a failing StopGrabbing still lets Close run.
            // Exceptions from both are discarded.
            try { if (_camera.IsGrabbing) _camera.StopGrabbing(); } catch { }
            try { _camera.Close(); } catch { }
            _logger.Information("NavigationPropertyPanelViewModel disposed");
        }

        #endregion
    }
}
