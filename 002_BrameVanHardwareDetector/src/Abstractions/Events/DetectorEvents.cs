using Prism.Events;
using BrameVan.Hardware.Detector.Abstractions.Enums;

namespace BrameVan.Hardware.Detector.Abstractions.Events
{
    /// <summary>探测器状态变化 | Detector status changed</summary>
    public class StatusChangedEvent : PubSubEvent<DetectorStatus>
    {
    }

    /// <summary>探测器错误 | Detector error</summary>
    public class ErrorOccurredEvent : PubSubEvent<DetectorResult>
    {
    }

    /// <summary>图像采集完成 | Image captured</summary>
    public class ImageCapturedEvent : PubSubEvent<ImageCapturedEventArgs>
    {
    }

    /// <summary>校正完成 | Correction completed</summary>
    public class CorrectionCompletedEvent : PubSubEvent<CorrectionCompletedEventArgs>
    {
    }
}
