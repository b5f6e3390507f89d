using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using BrameVan.Services.Storage;

namespace BrameVan.Services.InspectionResults;

/// <summary>
/// 检测结果文件存储：每次运行一个目录 Results/{yyyyMMdd}/{RunId}/，含 run.json、source.*，
/// 每个节点一个子目录 node_{Index}/（result.json、pipeline.json 与图像资产）
/// Inspection results on disk: one folder per run under the data folder (run.json, the source image),
/// and one sub-folder per node (result.json, pipeline.json and the node's image assets).
/// </summary>
public class InspectionResultStore : IInspectionResultStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IXpDataPathService _dataPathService;
    private readonly ConcurrentDictionary<Guid, (InspectionRunRecord Run, string Folder)> _runs = new();

    public InspectionResultStore(IXpDataPathService dataPathService) => _dataPathService = dataPathService;

    public async Task BeginRunAsync(InspectionRunRecord run, InspectionAssetWriteRequest? sourceAsset)
    {
        run.RunId = Guid.NewGuid();
        var folder = Path.Combine(_dataPathService.DataPath, run.StartedAt.ToString("yyyyMMdd"), run.RunId.ToString("N"));
        Directory.CreateDirectory(folder);
        _runs[run.RunId] = (run, folder);
        await WriteJsonAsync(Path.Combine(folder, "run.json"), run).ConfigureAwait(false);
        if (sourceAsset != null)
            await File.WriteAllBytesAsync(Path.Combine(folder, $"source.{sourceAsset.FileFormat}"), sourceAsset.Content).ConfigureAwait(false);
    }

    public async Task AppendNodeResultAsync(InspectionNodeResult nodeResult, object? detail, PipelineExecutionSnapshot? pipelineSnapshot,
        IEnumerable<InspectionAssetWriteRequest> assets)
    {
        var folder = Path.Combine(RunFolder(nodeResult.RunId), $"node_{nodeResult.NodeIndex:D3}");
        Directory.CreateDirectory(folder);
        await WriteJsonAsync(Path.Combine(folder, "result.json"), new { Result = nodeResult, Detail = detail }).ConfigureAwait(false);
        if (pipelineSnapshot != null)
            await WriteJsonAsync(Path.Combine(folder, "pipeline.json"), pipelineSnapshot).ConfigureAwait(false);
        foreach (var asset in assets ?? Enumerable.Empty<InspectionAssetWriteRequest>())
            await File.WriteAllBytesAsync(Path.Combine(folder, $"{asset.AssetType}.{asset.FileFormat}"), asset.Content).ConfigureAwait(false);
    }

    public async Task CompleteRunAsync(Guid runId, bool? overallPass)
    {
        if (!_runs.TryRemove(runId, out var entry)) throw new InvalidOperationException($"未知的运行 | Unknown run: {runId}");
        entry.Run.CompletedAt = DateTime.UtcNow;
        entry.Run.OverallPass = overallPass;
        await WriteJsonAsync(Path.Combine(entry.Folder, "run.json"), entry.Run).ConfigureAwait(false);
    }

    private string RunFolder(Guid runId)
        => _runs.TryGetValue(runId, out var entry) ? entry.Folder : throw new InvalidOperationException($"未知的运行 | Unknown run: {runId}");

    private static async Task WriteJsonAsync(string path, object value)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, value.GetType(), JsonOptions).ConfigureAwait(false);
    }
}
