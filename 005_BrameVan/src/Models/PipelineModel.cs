namespace BrameVan.Models;

/// <summary>
/// 图像处理流水线（*.xpm 以 JSON 保存）| An image-processing pipeline, saved as JSON (*.xpm)
/// </summary>
public class PipelineModel
{
    public string Name { get; set; } = string.Empty;
    public IList<PipelineNodeModel> Nodes { get; set; } = new List<PipelineNodeModel>();
}

/// <summary>
/// 流水线中的一个算子及其参数 | One operator of a pipeline and its parameter values
/// </summary>
public class PipelineNodeModel
{
    public string OperatorKey { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool IsEnabled { get; set; } = true;
    public IDictionary<string, object>? Parameters { get; set; }
}
