using System.Windows.Media;

namespace BrameVan.Services.MainViewport;

/// <summary>主视口显示源 | What the main viewport shows</summary>
public enum MainViewportSourceMode
{
    LiveDetector,
    ManualImage
}

/// <summary>
/// 主视口：实时探测器图像或手动图像，以及 CNC 运行时的锁定
/// The main viewport: live detector image or a manual image, locked while a CNC run is on
/// </summary>
public interface IMainViewportService
{
    MainViewportSourceMode CurrentSourceMode { get; }
    bool IsRealtimeDisplayEnabled { get; }
    bool IsCncRunning { get; }
    ImageSource? CurrentDisplayImage { get; }
    string CurrentDisplayInfo { get; }
    ImageSource? LatestDetectorImage { get; }
    ImageSource? LatestManualImage { get; }
    event EventHandler? StateChanged;
    void SetRealtimeDisplayEnabled(bool isEnabled);
    void SetSourceMode(MainViewportSourceMode sourceMode);
    void UpdateDetectorFrame(DetectorFrame frame);
    void SetManualImage(ImageSource? image, string? filePath);
    void SetCncRunning(bool isRunning);
}

/// <summary>
/// 探测器帧流水线：把采集的帧送入主视口与处理队列
/// Detector frame pipeline: carries captured frames to the main viewport and the processing queue
/// </summary>
public interface IDetectorFramePipelineService
{
    int AcquireQueueCount { get; }
    int ProcessQueueCount { get; }
    int AcquireQueueCapacity { get; }
    int ProcessQueueCapacity { get; }
    int ProcessEveryNFrames { get; }
    event EventHandler<DetectorFrame>? ProcessFrameDequeued;
}
