namespace BrameVan.Models;

/// <summary>
/// 配方执行状态：记录当前配方执行进度
/// 包含当前步骤索引、总步骤数、执行状态、当前配方名称
/// </summary>
public record RecipeExecutionState(
    int CurrentStepIndex,                    // 当前步骤索引（从 0 开始）
    int TotalSteps,                          // 总步骤数
    RecipeExecutionStatus Status,            // 执行状态
    string CurrentRecipeName                 // 当前配方名称
)
{
    /// <summary>
    /// 静态默认值：Idle 状态，0 步，无配方
    /// </summary>
    public static readonly RecipeExecutionState Default = new(
        CurrentStepIndex: 0,
        TotalSteps: 0,
        Status: RecipeExecutionStatus.Idle,
        CurrentRecipeName: string.Empty
    );
}
