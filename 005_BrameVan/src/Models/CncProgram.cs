namespace BrameVan.Models;

/// <summary>
/// CNC 程序（不可变；编辑返回新实例）| A CNC program (immutable; each edit returns a new one)
/// </summary>
public record CncProgram(Guid Id, string Name, DateTime CreatedAt, DateTime UpdatedAt, IReadOnlyList<CncNode> Nodes);

/// <summary>CNC 节点类型 | CNC node type</summary>
public enum CncNodeType
{
    ReferencePoint,
    SaveNodeWithImage,
    SaveNode,
    SavePosition,
    InspectionModule,
    InspectionMarker,
    PauseDialog,
    WaitDelay,
    CompleteProgram
}

/// <summary>参考点：机台位置与射线参数 | Reference point: stage position and beam settings</summary>
public record ReferencePointNode(Guid Id, int Index, string Name) : CncNode(Id, Index, CncNodeType.ReferencePoint, Name)
{
    public double StageX { get; init; }
    public double StageY { get; init; }
    public double SourceZ { get; init; }
    public double DetectorZ { get; init; }
    public double DetectorSwing { get; init; }
    public double FDD { get; init; }
    public double FOD { get; init; }
    public double Magnification { get; init; }
    public double StageRotation { get; init; }
    public double FixtureRotation { get; init; }
    public double Voltage { get; init; }
    public double Current { get; init; }
    public bool IsRayOn { get; init; }
}

/// <summary>保存位置 | Save the position</summary>
public record SavePositionNode(Guid Id, int Index, string Name, MotionState MotionState)
    : CncNode(Id, Index, CncNodeType.SavePosition, Name);

/// <summary>保存节点：位置、射线源与探测器状态 | Save position, ray source and detector state</summary>
public record SaveNodeNode(Guid Id, int Index, string Name, MotionState MotionState, RaySourceState RaySourceState, DetectorState DetectorState)
    : CncNode(Id, Index, CncNodeType.SaveNode, Name);

/// <summary>保存节点并存图 | Save node with an image</summary>
public record SaveNodeWithImageNode(Guid Id, int Index, string Name, MotionState MotionState, RaySourceState RaySourceState,
    DetectorState DetectorState, string ImageFileName) : CncNode(Id, Index, CncNodeType.SaveNodeWithImage, Name);

/// <summary>检测模块：运行一条流水线 | Inspection module: runs a pipeline</summary>
public record InspectionModuleNode(Guid Id, int Index, string Name, PipelineModel? Pipeline)
    : CncNode(Id, Index, CncNodeType.InspectionModule, Name);

/// <summary>检测标记 | Inspection marker</summary>
public record InspectionMarkerNode(Guid Id, int Index, string Name, string MarkerType, double MarkerX, double MarkerY)
    : CncNode(Id, Index, CncNodeType.InspectionMarker, Name);

/// <summary>暂停对话框 | Pause with a dialog</summary>
public record PauseDialogNode(Guid Id, int Index, string Name, string DialogTitle, string DialogMessage)
    : CncNode(Id, Index, CncNodeType.PauseDialog, Name);

/// <summary>等待延时 | Wait a delay</summary>
public record WaitDelayNode(Guid Id, int Index, string Name, int DelayMilliseconds)
    : CncNode(Id, Index, CncNodeType.WaitDelay, Name);

/// <summary>程序结束 | End of program</summary>
public record CompleteProgramNode(Guid Id, int Index, string Name)
    : CncNode(Id, Index, CncNodeType.CompleteProgram, Name);
