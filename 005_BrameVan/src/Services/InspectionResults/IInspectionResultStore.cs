namespace BrameVan.Services.InspectionResults;

/// <summary>一次运行 | One inspection run</summary>
public class InspectionRunRecord
{
    public Guid RunId { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    public int NodeCount { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>null：未完成或已取消 | null: not completed, or cancelled</summary>
    public bool? OverallPass { get; set; }
}

/// <summary>资产类型 | Asset type</summary>
public enum InspectionAssetType
{
    RunSourceImage,
    NodeInputImage,
    NodeResultImage
}

/// <summary>要写入的资产（图像字节）| An asset to write (image bytes)</summary>
public class InspectionAssetWriteRequest
{
    public InspectionAssetType AssetType { get; set; }
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string FileFormat { get; set; } = "bmp";
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>节点结果状态 | Node result status</summary>
public enum InspectionNodeStatus
{
    NotRun,
    Succeeded,
    Failed
}

/// <summary>一个检测节点的结果 | The result of one inspection node</summary>
public class InspectionNodeResult
{
    public Guid RunId { get; set; }
    public Guid NodeId { get; set; }
    public int NodeIndex { get; set; }
    public string NodeName { get; set; } = string.Empty;
    public string PipelineName { get; set; } = string.Empty;
    public InspectionNodeStatus Status { get; set; }
}

/// <summary>运行时的流水线定义 | The pipeline definition as it ran</summary>
public class PipelineExecutionSnapshot
{
    public Guid RunId { get; set; }
    public Guid NodeId { get; set; }
    public string PipelineName { get; set; } = string.Empty;
    public string PipelineDefinitionJson { get; set; } = string.Empty;
}

/// <summary>
/// 检测结果存储：运行、节点结果与图像资产
/// Inspection result store: runs, node results and their image assets
/// </summary>
public interface IInspectionResultStore
{
    /// <summary>开始一次运行并为其分配 RunId | Starts a run and assigns its RunId</summary>
    Task BeginRunAsync(InspectionRunRecord run, InspectionAssetWriteRequest? sourceAsset);
    Task AppendNodeResultAsync(InspectionNodeResult nodeResult, object? detail, PipelineExecutionSnapshot? pipelineSnapshot,
        IEnumerable<InspectionAssetWriteRequest> assets);
    Task CompleteRunAsync(Guid runId, bool? overallPass);
}
