/*
 * Wraps a camera controller so that each grabbed frame becomes a WPF bitmap, is stored as the
 * current camera state in the app-state service, and is raised to subscribers on the UI thread.
 * Connect, Disconnect, StartGrabbing and StopGrabbing each push a matching camera state record.
 * Live view is a software-trigger loop: StartLiveView fires one trigger, and each handled frame
 * fires the next while the live-view flag stays set. Dispose detaches the handlers before
 * disposing the controller.
 */
using System.Diagnostics;
using System.Windows.Media.Imaging;
using XP.Camera;
using BrameVan.Services.AppState;

namespace BrameVan.Services.Camera
{
    /// <summary>
    /// 相机服务实现 — 包装底层 ICameraController，集成 AppStateService 和日志服务。
    /// 通过 subscribe ImageGrabbed 事件将帧转换为 BitmapSource 写入 AppState.CurrentCameraFrame。
    /// </summary>
    public class CameraService : ICameraService, IDisposable
    {
        private readonly ICameraController _controller;
        private readonly IAppStateService _appState;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Written by the control methods and read in the frame handler's finally block; clearing
        /// it ends the trigger loop after the frame currently being handled.
        /// </summary>
        private volatile bool _liveViewRunning;
        private bool _disposed;

        public bool IsConnected => _controller.IsConnected;

        public bool IsGrabbing => _controller.IsGrabbing;

        public bool IsLiveView => _liveViewRunning;

        public event EventHandler<BitmapSource>? FrameArrived;

        /// <summary>
        /// 相机连接意外断开时触发（托管事件）。
        /// </summary>
        public event EventHandler? ConnectionLost;

        /// <summary>
        /// The frame count and stopwatch are reset only in StartGrabbing, so the computed FPS is an
        /// average over the whole grabbing session. For example, 90 frames after 3000 ms gives 30.
        /// </summary>
        private int _frameCount;
        private readonly Stopwatch _fpsStopwatch = new();

        public CameraService(
            ICameraController controller,
            IAppStateService appState,
            ILoggerService logger)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _appState = appState ?? throw new ArgumentNullException(nameof(appState));
            // The null check applies to the result of ForModule, so a null logger also throws
            // here.
            _logger = logger?.ForModule<CameraService>() ?? throw new ArgumentNullException(nameof(logger));

            // 订阅底层控制器事件
            _controller.ImageGrabbed += OnImageGrabbed;
            _controller.GrabError += OnGrabError;
            _controller.ConnectionLost += OnConnectionLost;
        }

        /// <inheritdoc />
        public CameraInfo Connect()
        {
            var cameraInfo = _controller.Open();

            _logger.Info("相机已连接: {ModelName} (SN: {SerialNumber})",
                cameraInfo.ModelName, cameraInfo.SerialNumber);

            var resolution = $"{_controller.GetWidth()}x{_controller.GetHeight()}";
            // Records the camera as connected but not streaming, with the size read from the
            // controller and no frame yet.
            _appState.UpdateCameraState(new Models.CameraState(
                IsConnected: true,
                IsStreaming: false,
                CurrentFrame: null,
                Width: _controller.GetWidth(),
                Height: _controller.GetHeight(),
                ActualFps: 0));
            return cameraInfo;
        }

        /// <inheritdoc />
        public void Disconnect()
        {
            // The flag is cleared before Close so that a frame callback still running does not
            // send another trigger.
            _liveViewRunning = false;
            _controller.Close();

            // 重置 AppState
            _appState.UpdateCameraState(Models.CameraState.Default);

            _logger.Info("相机已断开");
        }

        /// <inheritdoc />
        public void StartGrabbing()
        {
            _controller.StartGrabbing();
            // Restarting the timer and zeroing the count together confine the FPS figure to this
            // session.
            _fpsStopwatch.Restart();
            _frameCount = 0;

            UpdateStreamingState(true);
        }

        /// <inheritdoc />
        public void TriggerOnce()
        {
            _controller.ExecuteSoftwareTrigger();
        }

        /// <inheritdoc />
        public void StopGrabbing()
        {
            _liveViewRunning = false;
            _controller.StopGrabbing();
            _fpsStopwatch.Stop();

            UpdateStreamingState(false);
        }

        /// <inheritdoc />
        public void StartLiveView()
        {
            // Grabbing is started only if it is not already running, so an existing session keeps
            // its FPS counters.
            if (!_controller.IsGrabbing)
                StartGrabbing();

            _liveViewRunning = true;

            // This single trigger starts the chain; every later trigger comes from OnImageGrabbed.
            _controller.ExecuteSoftwareTrigger();

            _logger.Info("实时预览已启动");
        }

        /// <inheritdoc />
        public void StopLiveView()
        {
            // Grabbing keeps running; only the automatic retriggering stops.
            _liveViewRunning = false;
            _logger.Info("实时预览已停止");
        }

        // ── 参数代理 ──

        /// <inheritdoc />
        public double GetExposureTime() => _controller.GetExposureTime();
        /// <inheritdoc />
        public void SetExposureTime(double microseconds) => _controller.SetExposureTime(microseconds);
        /// <inheritdoc />
        public double GetGain() => _controller.GetGain();
        /// <inheritdoc />
        public void SetGain(double value) => _controller.SetGain(value);
        /// <inheritdoc />
        public int GetWidth() => _controller.GetWidth();
        /// <inheritdoc />
        public void SetWidth(int value) => _controller.SetWidth(value);
        /// <inheritdoc />
        public int GetHeight() => _controller.GetHeight();
        /// <inheritdoc />
        public void SetHeight(int value) => _controller.SetHeight(value);
        /// <inheritdoc />
        public string GetPixelFormat() => _controller.GetPixelFormat();
        /// <inheritdoc />
        public void SetPixelFormat(string format) => _controller.SetPixelFormat(format);

        // ── 事件处理 ──

        private void OnImageGrabbed(object? sender, ImageGrabbedEventArgs e)
        {
            try
            {
                // 转换像素数据为 WPF BitmapSource
                var bitmap = PixelConverter.ToBitmapSource(
                    e.PixelData, e.Width, e.Height, e.PixelFormat);

                // 计算实际 FPS
                _frameCount++;
                double actualFps = 0;
                // Guards against division by zero when a frame arrives before a millisecond has
                // elapsed; FPS then stays 0.
                if (_fpsStopwatch.ElapsedMilliseconds > 0)
                    actualFps = _frameCount / (_fpsStopwatch.ElapsedMilliseconds / 1000.0);

                // 更新 AppState
                _appState.UpdateCameraState(new Models.CameraState(
                    IsConnected: true,
                    IsStreaming: true,
                    CurrentFrame: bitmap,
                    Width: e.Width,
                    Height: e.Height,
                    ActualFps: actualFps));

                // 在 UI 线程上通知订阅者
                var dispatcher = System.Windows.Application.Current;
                // The event is queued asynchronously, and is not raised when there is no current
                // Application, though AppState is still updated.
                dispatcher?.Dispatcher.BeginInvoke(() =>
                {
                    FrameArrived?.Invoke(this, bitmap);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "处理相机图像帧时出错");
            }
            finally
            {
                // LIVE 持续采集：处理失败的帧之后也续触发 | Live view goes on after a frame that failed
                if (_liveViewRunning)
                {
                    // Retriggering in finally keeps live view running after a failed conversion; a
                    // trigger failure is logged rather than thrown out of the handler.
                    try { _controller.ExecuteSoftwareTrigger(); }
                    catch (Exception ex) { _logger.Error(ex, "处理相机图像帧时出错"); }
                }
            }
        }

        private void OnGrabError(object? sender, GrabErrorEventArgs e)
        {
            _logger.Warn("相机采集错误: ErrorCode={ErrorCode}, {ErrorDescription}",
                e.ErrorCode, e.ErrorDescription);
        }

        private void OnConnectionLost(object? sender, EventArgs e)
        {
            // An unexpected loss stops the trigger loop and resets the state just as Disconnect
            // does, without calling Close.
            _liveViewRunning = false;

            // 重置 AppState
            _appState.UpdateCameraState(Models.CameraState.Default);

            _logger.Warn("相机连接意外断开");

            // 通知 UI
            var dispatcher = System.Windows.Application.Current;
            dispatcher?.Dispatcher.BeginInvoke(() =>
            {
                ConnectionLost?.Invoke(this, EventArgs.Empty);
            });
        }

        // ── 辅助方法 ──

        private void UpdateStreamingState(bool isStreaming)
        {
            var current = _appState.CameraState;
            // The with-expression copies the current record and changes only IsStreaming, keeping
            // frame, size and FPS.
            _appState.UpdateCameraState(current with { IsStreaming = isStreaming });
        }

        // ── IDisposable ──

        public void Dispose()
        {
            // Repeated calls return here, so the controller is disposed only once.
            if (_disposed) return;
            _disposed = true;

            _liveViewRunning = false;

            // 取消事件订阅，防止 Dispose 后仍被回调
            _controller.ImageGrabbed -= OnImageGrabbed;
            _controller.GrabError -= OnGrabError;
            _controller.ConnectionLost -= OnConnectionLost;

            // The service disposes the controller it was given, so the controller must not be used
            // after this.
            _controller.Dispose();

            _logger.Info("CameraService 已释放");
        }
    }
}
