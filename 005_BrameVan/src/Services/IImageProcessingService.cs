using System.Windows.Media.Imaging;
using XP.ImageProcessing.Core;

namespace BrameVan.Services;

/// <summary>
/// 图像处理服务：可用处理器、显示名、参数，以及对图像执行处理器
/// Image processing: the available processors, their display names and parameters, and running one on an image
/// </summary>
public interface IImageProcessingService
{
    IEnumerable<string> GetAvailableProcessors();
    string? GetProcessorDisplayName(string processorKey);
    /// <exception cref="ArgumentException">未知的处理器 | Unknown processor</exception>
    IEnumerable<ProcessorParameter> GetProcessorParameters(string processorKey);
    /// <exception cref="ArgumentException">未知的处理器 | Unknown processor</exception>
    ImageProcessorBase GetProcessor(string processorKey);
    Task<BitmapSource> ProcessImageAsync(BitmapSource image, string processorKey, IDictionary<string, object?> parameters, IProgress<double>? progress);
}
