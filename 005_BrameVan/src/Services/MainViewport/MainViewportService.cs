using System;
using System.Configuration;
using System.IO;
using System.Windows.Media;

namespace BrameVan.Services.MainViewport;

/// <summary>
/// 主界面画面服务实现。
/// 持有所有图像源的最新快照 + 当前显示图像，线程安全。
/// </summary>
public sealed class MainViewportService : IMainViewportService
{
    private readonly object _syncRoot = new();
    private readonly ILoggerService _logger;

    private bool _isRealtimeDisplayEnabled;
    private MainViewportSourceMode _currentSourceMode = MainViewportSourceMode.LiveDetector;
    /// <summary>
    /// While CNC runs, the display is held on the live detector. Manual loads and turning off
    /// realtime display are both refused.
    /// </summary>
    private bool _isCncRunning;
    private ImageSource? _currentDisplayImage;
    private string _currentDisplayInfo = "等待探测器图像...";

    private ImageSource? _latestDetectorImage;
    private string _latestDetectorInfo = "等待探测器图像...";

    private ImageSource? _latestManualImage;
    private string _latestManualInfo = "未加载手动图像";

    public MainViewportService(ILoggerService logger)
    {
        var moduleLogger = logger?.ForModule<MainViewportService>();
        _logger = moduleLogger ?? throw new ArgumentNullException(nameof(logger));
        _isRealtimeDisplayEnabled = ReadBoolean("MainViewport:RealtimeEnabledDefault", defaultValue: true);
    }

    public MainViewportSourceMode CurrentSourceMode
    {
        get 
        {
            lock (_syncRoot)
            {
                return _currentSourceMode;
            }
        }
    }

    public bool IsRealtimeDisplayEnabled
    {
        get 
        {
            lock (_syncRoot)
            {
                return _isRealtimeDisplayEnabled;
            }
        }
    }

    public bool IsCncRunning
    {
        get
        {
            lock (_syncRoot)
            {
                return _isCncRunning;
            }
        }
    }

    public ImageSource? CurrentDisplayImage
    {
        get 
        {
            lock (_syncRoot)
            {
                return _currentDisplayImage;
            }
        }
    }

    public string CurrentDisplayInfo
    {
        get
        {
            lock (_syncRoot)
            {
                return _currentDisplayInfo;
            }
        }
    }

    public ImageSource? LatestDetectorImage
    {
        get 
        {
            lock (_syncRoot)
            {
                return _latestDetectorImage;
            }
        }
    }

    public ImageSource? LatestManualImage
    {
        get 
        {
            lock (_syncRoot)
            {
                return _latestManualImage;
            }
        }
    }

    /// <summary>
    /// This event is raised outside the lock, so handlers may read the properties back without
    /// deadlocking. It can fire on the detector's background thread.
    /// </summary>
    public event EventHandler? StateChanged;

    // ---- 用户控制 ----

    public void SetRealtimeDisplayEnabled(bool isEnabled)
    {
        var changed = false;
        var refused = false;
        lock (_syncRoot)
        {
            if (!isEnabled && _isCncRunning)
            {
                // CNC guard is enforced in the service layer, not left to callers
                _logger.Warn("CNC 正在运行，忽略 SetRealtimeDisplayEnabled(false) 调用");
                refused = true;
            }
            else
            {
                // Switching from ManualImage back to LiveDetector also counts as a change
                changed = _isRealtimeDisplayEnabled != isEnabled
                          || (isEnabled && _currentSourceMode == MainViewportSourceMode.ManualImage);
                _isRealtimeDisplayEnabled = isEnabled;

                // Disabling only sets the flag and keeps the current image on screen. Enabling also
                // leaves manual mode.
                if (isEnabled)
                {
                    _currentSourceMode = MainViewportSourceMode.LiveDetector;
                    ApplyLiveDetectorDisplay_NoLock();
                }
            }
        }

        // A refusal is announced too, so a caller that already shows "off" reads the flag back.
        if (refused)
        {
            RaiseStateChanged();
            return;
        }

        if (!changed)
        {
            return;
        }

        _logger.Info("主界面实时刷新已{State}", isEnabled ? "开启" : "关闭");
        RaiseStateChanged();
    }

    /// <summary>
    /// The display is reapplied even when the mode does not change. While CNC is running, the
    /// switch to the manual image is refused, as manual loads are.
    /// </summary>
    public void SetSourceMode(MainViewportSourceMode sourceMode)
    {
        var changed = false;
        lock (_syncRoot)
        {
            if (_isCncRunning && sourceMode == MainViewportSourceMode.ManualImage)
            {
                _logger.Warn("CNC 正在运行，忽略 SetSourceMode(ManualImage) 调用");
                return;
            }

            changed = _currentSourceMode != sourceMode;
            _currentSourceMode = sourceMode;

            switch (sourceMode)
            {
                case MainViewportSourceMode.LiveDetector:
                    ApplyLiveDetectorDisplay_NoLock();
                    break;
                case MainViewportSourceMode.ManualImage:
                    ApplyManualDisplay_NoLock();
                    break;
            }
        }

        if (!changed)
        {
            return;
        }

        _logger.Info("主界面图像来源已切换为 {Mode}", sourceMode);
        RaiseStateChanged();
    }

    // ---- 数据推送 ----

    public void UpdateDetectorFrame(DetectorFrame frame)
    {
        // The latest detector image is always stored, even when realtime display is off or in
        // manual mode. A later switch to live then shows the newest frame at once.
        if (frame == null) return;

        var raise = false;
        lock (_syncRoot)
        {
            _latestDetectorImage = frame.PreviewImage;
            _latestDetectorInfo = $"实时探测器图像  {frame.Width}x{frame.Height}  帧#{frame.FrameId}  {frame.CaptureTime:HH:mm:ss.fff}";

            // 主界面实时刷新开启且当前在 LiveDetector 模式时才更新 CurrentDisplayImage
            // 手动图像模式下只更新 LatestDetectorImage，不影响 CurrentDisplayImage
            if (_currentSourceMode == MainViewportSourceMode.LiveDetector && _isRealtimeDisplayEnabled)
            {
                _currentDisplayImage = _latestDetectorImage;
                _currentDisplayInfo = _latestDetectorInfo;
                raise = true;
            }
        }

        if (raise) RaiseStateChanged();
    }

    /// <summary>
    /// 运行中的 CNC 推送结果图时使用的来源前缀 | Source prefix of the result images a CNC run pushes
    /// </summary>
    public const string CncResultSource = "CNC Node: ";

    public void SetManualImage(ImageSource? image, string? filePath)
    {
        // A null image is ignored, and the previous manual image and mode are kept.
        if (image == null) return;

        var fileName = string.IsNullOrWhiteSpace(filePath) ? "未命名图像" : Path.GetFileName(filePath);

        lock (_syncRoot)
        {
            // Also a node's cached result ("CNC node: "), shown when the node is selected.
            var isCncResult = filePath?.StartsWith(CncResultSource, StringComparison.OrdinalIgnoreCase) ?? false;
            // Reject manual image loads while CNC is running; the run's own results are shown
            if (_isCncRunning && !isCncResult)
            {
                _logger.Warn("CNC 正在运行，忽略 SetManualImage 调用");
                return;
            }

            // A run's result is only shown; the manual image the next run starts from stays.
            if (!isCncResult)
            {
                _latestManualImage = image;
                _latestManualInfo = "手动加载图像  " + fileName;
            }
            _currentSourceMode = MainViewportSourceMode.ManualImage;
            _currentDisplayImage = image;
            _currentDisplayInfo = isCncResult ? fileName : _latestManualInfo;
        }

        _logger.Info("[图像链路] MainViewportService.SetManualImage：已更新图像 {FileName}，触发 StateChanged", fileName);
        // StateChanged is raised even when the same image is loaded again.
        RaiseStateChanged();
    }

    public void SetCncRunning(bool isRunning)
    {
        var stateChanged = false;
        lock (_syncRoot)
        {
            // Every change of the flag is announced; stopping leaves the current mode as it is.
            stateChanged = _isCncRunning != isRunning;
            _isCncRunning = isRunning;
            // When CNC starts, force switch to live detector display
            if (isRunning && _currentSourceMode == MainViewportSourceMode.ManualImage)
            {
                _currentSourceMode = MainViewportSourceMode.LiveDetector;
                ApplyLiveDetectorDisplay_NoLock();
                stateChanged = true;
            }
        }

        _logger.Info("CNC 运行状态已更新：{IsRunning}", isRunning);

        if (stateChanged)
        {
            RaiseStateChanged();
        }
    }

    // ---- 内部工具 ----

    private void ApplyLiveDetectorDisplay_NoLock()
    {
        _currentDisplayImage = _latestDetectorImage;
        _currentDisplayInfo = _latestDetectorImage is null
            ? "等待探测器图像..."
            : _latestDetectorInfo;
    }

    /// <summary>
    /// The caller must hold _syncRoot. When no manual image has been loaded, the display is
    /// cleared.
    /// </summary>
    private void ApplyManualDisplay_NoLock()
    {
        _currentDisplayImage = _latestManualImage;
        _currentDisplayInfo = _latestManualImage is null
            ? "未加载手动图像"
            : _latestManualInfo;
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool ReadBoolean(string key, bool defaultValue)
    {
        var value = ConfigurationManager.AppSettings[key];
        // A missing or unparsable value falls back to the default. bool.TryParse ignores case, so
        // "True" and "true" both parse.
        return bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    }
}
