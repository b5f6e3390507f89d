namespace BrameVan.Models;

/// <summary>
/// 检测配方：包含多步检测步骤的工作流配置
/// 配方定义了一个完整的自动化检测流程，按顺序执行多个 RecipeStep
/// 每个配方包含：唯一 ID、名称、时间戳、步骤列表
/// </summary>
public record InspectionRecipe(
    Guid Id,                                           // 配方唯一标识符
    string Name,                                       // 配方名称
    DateTime CreatedAt,                                // 创建时间戳（UTC）
    DateTime UpdatedAt,                                // 最后更新时间戳（UTC）
    IReadOnlyList<RecipeStep> Steps                    // 步骤列表（按顺序排列）
)
{
    /// <summary>
    /// 向配方末尾追加新步骤，覆盖 UpdatedAt 为当前 UTC 时间
    /// 返回新的配方实例（不可变设计）
    /// </summary>
    public InspectionRecipe AddStep(RecipeStep step) =>
        this with
        {
            Steps = Steps.Append(step).ToList().AsReadOnly(),
            UpdatedAt = DateTime.UtcNow
        };
}
