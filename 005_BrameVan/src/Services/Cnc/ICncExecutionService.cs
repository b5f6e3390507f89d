using System.Windows.Media;
using BrameVan.Models;

namespace BrameVan.Services.Cnc;

/// <summary>节点执行状态 | Node execution state</summary>
public enum NodeExecutionState
{
    Idle,
    Running,
    Succeeded,
    Failed
}

/// <summary>一个节点的执行进度 | Progress of one node</summary>
public class CncNodeExecutionProgress
{
    public CncNodeExecutionProgress(Guid nodeId, NodeExecutionState state, double? progressPercent = null, ImageSource? resultImage = null)
    {
        NodeId = nodeId;
        State = state;
        ProgressPercent = progressPercent;
        ResultImage = resultImage;
    }

    public Guid NodeId { get; }
    public NodeExecutionState State { get; }
    public double? ProgressPercent { get; }
    public ImageSource? ResultImage { get; }
}

/// <summary>运行 CNC 程序 | Runs a CNC program</summary>
public interface ICncExecutionService
{
    Task ExecuteAsync(CncProgram program, IProgress<CncNodeExecutionProgress> progress, CancellationToken cancellationToken);
}
