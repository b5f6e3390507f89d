using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace BrameVan.Services
{
    /// <summary>
    /// Progress information emitted after each step execution.
    /// </summary>
    public record PipelineProgress(int CurrentStep, int TotalSteps, string CurrentOperator);

    /// <summary>
    /// Final result of a full pipeline execution.
    /// </summary>
    public sealed record PipelineExecutionResult(
        BitmapSource Image,
        IReadOnlyDictionary<string, object>? TemplateMatchOverlayData);
}
