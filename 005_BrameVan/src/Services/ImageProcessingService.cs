using System.Windows.Media.Imaging;
using XP.ImageProcessing.Core;
using XP.ImageProcessing.Processors;

namespace BrameVan.Services;

/// <summary>
/// 图像处理服务：处理器按键名登记；GetProcessor 返回参数面板编辑的实例，处理时使用新实例并写入给定参数
/// Processors are registered by key; GetProcessor returns the instance the parameter panel edits,
/// while each processing run uses a fresh instance with the given parameter values.
/// </summary>
public class ImageProcessingService : IImageProcessingService
{
    private static readonly Dictionary<string, (string DisplayName, Func<ImageProcessorBase> Create)> Registry = new()
    {
        ["Sharpen"] = ("锐化", () => new SharpenProcessor()),
        ["HistogramEqualization"] = ("直方图均衡化", () => new HistogramEqualizationProcessor()),
    };

    private readonly Dictionary<string, ImageProcessorBase> _instances = new();
    private readonly ILoggerService _logger;

    public ImageProcessingService(ILoggerService logger) => _logger = logger.ForModule<ImageProcessingService>();

    public IEnumerable<string> GetAvailableProcessors() => Registry.Keys;

    public string? GetProcessorDisplayName(string processorKey)
        => Registry.TryGetValue(processorKey, out var entry) ? entry.DisplayName : null;

    public IEnumerable<ProcessorParameter> GetProcessorParameters(string processorKey) => GetProcessor(processorKey).GetParameters();

    public ImageProcessorBase GetProcessor(string processorKey)
    {
        if (!Registry.TryGetValue(processorKey ?? string.Empty, out var entry))
            throw new ArgumentException($"未知的处理器 | Unknown processor: {processorKey}", nameof(processorKey));
        lock (_instances)
        {
            if (!_instances.TryGetValue(processorKey!, out var processor))
                _instances[processorKey!] = processor = entry.Create();
            return processor;
        }
    }

    public async Task<BitmapSource> ProcessImageAsync(BitmapSource image, string processorKey, IDictionary<string, object?> parameters, IProgress<double>? progress)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!Registry.TryGetValue(processorKey ?? string.Empty, out var entry))
            throw new ArgumentException($"未知的处理器 | Unknown processor: {processorKey}", nameof(processorKey));
        var processor = entry.Create();
        foreach (var (name, value) in parameters)
            if (value != null) processor.SetParameter(name, value);

        // 像素在 UI 线程取出，处理在后台线程 | Pixels are taken here, the processing runs in the background
        using var input = ImageConverter.ToEmguCV(image);
        progress?.Report(0);
        try
        {
            using var output = await Task.Run(() => processor.Process(input));
            var result = ImageConverter.ToBitmapSource(output);
            result.Freeze();
            progress?.Report(100);
            _logger.Info("已执行处理器 {Key} | Processor {Key} ran", processorKey);
            return result;
        }
        catch (Exception ex) when (ex is not ArgumentException and not OperationCanceledException)
        {
            throw new ImageProcessingException($"处理器 {processorKey} 执行失败 | Processor {processorKey} failed: {ex.Message}", ex);
        }
    }
}
