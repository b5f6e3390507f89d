using System.Windows.Media;
using Prism.Events;

namespace BrameVan.Events;

/// <summary>探测器从已连接变为断开 | The detector went from connected to disconnected</summary>
public class DetectorDisconnectedEvent : PubSubEvent
{
}

/// <summary>测量工具模式 | Measurement tool mode</summary>
public enum MeasurementToolMode
{
    None,
    PointDistance,
    PointLineDistance,
    Angle,
    ThroughHoleFillRate,
    BubbleMeasure,
    BgaVoid
}

/// <summary>激活（或以 None 结束）测量工具 | Activates a measurement tool, or ends it with None</summary>
public class MeasurementToolEvent : PubSubEvent<MeasurementToolMode>
{
}

/// <summary>切换十字线 | Toggles the crosshair</summary>
public class ToggleCrosshairEvent : PubSubEvent
{
}

/// <summary>流水线预览图 | Pipeline preview image</summary>
public record PipelinePreviewUpdatedPayload(ImageSource Image);

/// <summary>流水线预览更新 | A pipeline preview was produced</summary>
public class PipelinePreviewUpdatedEvent : PubSubEvent<PipelinePreviewUpdatedPayload>
{
}

/// <summary>手动加载的图像及其路径 | A manually loaded image and its path</summary>
public record ManualImageLoadedPayload(ImageSource Image, string FilePath);

/// <summary>手动加载了图像 | An image was loaded by hand</summary>
public class ManualImageLoadedEvent : PubSubEvent<ManualImageLoadedPayload>
{
}

/// <summary>CNC 程序名与是否已修改 | CNC program name and whether it is modified</summary>
public record CncProgramChangedPayload(string ProgramName, bool IsModified);

/// <summary>CNC 程序已更改 | The CNC program changed</summary>
public class CncProgramChangedEvent : PubSubEvent<CncProgramChangedPayload>
{
}
