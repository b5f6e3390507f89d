/*
 * Defines how a pipeline of image operators is executed and how it is stored. The execution
 * service keeps only the enabled nodes and sorts them by Order. It then feeds each operator's
 * output image into the next through the image processing service, checking cancellation and
 * reporting progress before every step. The persistence service writes a pipeline model as
 * indented JSON, creating the target folder first. It reads the file back and turns an empty
 * result into an error.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using BrameVan.Models;
using BrameVan.ViewModels;

namespace BrameVan.Services;

/// <summary>
/// 按顺序在图像上执行流水线中已启用的节点 | Runs a pipeline's enabled nodes in order on an image
/// </summary>
public interface IPipelineExecutionService
{
    Task<PipelineExecutionResult> ExecutePipelineAsync(IEnumerable<PipelineNodeViewModel> nodes, BitmapSource source,
        IProgress<PipelineProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>流水线模块（*.xpm）的保存与加载 | Saving and loading pipeline modules (*.xpm)</summary>
public interface IPipelinePersistenceService
{
    Task SaveAsync(PipelineModel pipeline, string filePath);
    Task<PipelineModel> LoadAsync(string filePath);
}

public class PipelineExecutionService : IPipelineExecutionService
{
    private readonly IImageProcessingService _imageProcessingService;

    public PipelineExecutionService(IImageProcessingService imageProcessingService) => _imageProcessingService = imageProcessingService;

    public async Task<PipelineExecutionResult> ExecutePipelineAsync(IEnumerable<PipelineNodeViewModel> nodes, BitmapSource source,
        IProgress<PipelineProgress>? progress, CancellationToken cancellationToken)
    {
        // Disabled nodes are dropped before counting, so progress reports count enabled steps
        // only. With no enabled node the loop never runs and the source image itself is returned.
        var steps = nodes.Where(n => n.IsEnabled).OrderBy(n => n.Order).ToList();
        var image = source;
        for (int i = 0; i < steps.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Step numbers are one-based and each report goes out before its step runs. With three
            // enabled nodes the reports read 1/3, 2/3, 3/3.
            progress?.Report(new PipelineProgress(i + 1, steps.Count, steps[i].OperatorKey));
            // Parameters are keyed by name, so two parameters of one node with the same name make
            // ToDictionary throw.
            var parameters = steps[i].Parameters.ToDictionary(p => p.Name, p => p.Value);
            image = await _imageProcessingService.ProcessImageAsync(image, steps[i].OperatorKey, parameters, null);
        }
        return new PipelineExecutionResult(image, null);
    }
}

/// <summary>流水线模块以缩进 JSON 保存 | Pipeline modules are indented JSON</summary>
public class PipelinePersistenceService : IPipelinePersistenceService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task SaveAsync(PipelineModel pipeline, string filePath)
    {
        // Resolving to a full path first means a bare file name yields the current directory
        // instead of an empty string. The check still covers a root path, whose directory name is
        // null.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, pipeline, JsonOptions);
    }

    public async Task<PipelineModel> LoadAsync(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        // A file holding the JSON literal null deserializes to null and is reported as invalid
        // data instead of being returned.
        return await JsonSerializer.DeserializeAsync<PipelineModel>(stream, JsonOptions)
            ?? throw new InvalidDataException("流水线文件为空 | The pipeline file is empty: " + filePath);
    }
}
