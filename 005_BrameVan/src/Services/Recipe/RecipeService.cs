/*
 * Creates inspection recipes, captures steps from the current application state, saves and loads
 * recipes as JSON, and replays them. RecordCurrentStep returns a step without adding it to the
 * recipe, and it numbers the step as the next position. ExecuteAsync walks the steps in order and
 * publishes RecipeExecutionState to IAppStateService before each step and on completion, failure
 * or cancellation. Pause and Resume share _pauseHandle with that loop, which waits on it at the
 * start of every step.
 */
using System.IO;
using System.Text.Json;
using BrameVan.Models;
using BrameVan.Services.AppState;

namespace BrameVan.Services.Recipe;

/// <summary>
/// 检测配方服务实现。
/// 负责配方生命周期管理：新建、加入当前步骤、另存为、导入、加载、执行。
/// </summary>
public class RecipeService : IRecipeService
{
    private readonly IAppStateService _appStateService;
    private readonly IPipelineExecutionService _pipelineExecutionService;
    private readonly ILoggerService _logger;
    /// <summary>
    /// The handle starts signalled, so a run is not blocked. Reset holds the loop at the next step
    /// boundary, not in the middle of a step.
    /// </summary>
    private readonly ManualResetEventSlim _pauseHandle = new(initialState: true);

    /// <summary>
    /// 构造配方服务。
    /// </summary>
    public RecipeService(
        IAppStateService appStateService,
        IPipelineExecutionService pipelineExecutionService,
        ILoggerService logger)
    {
        ArgumentNullException.ThrowIfNull(appStateService);
        ArgumentNullException.ThrowIfNull(pipelineExecutionService);
        ArgumentNullException.ThrowIfNull(logger);

        _appStateService = appStateService;
        _pipelineExecutionService = pipelineExecutionService;
        _logger = logger.ForModule<RecipeService>();

        _logger.Info("RecipeService 已初始化");
    }

    /// <inheritdoc />
    public InspectionRecipe CreateRecipe(string name)
    {
        // Null, empty and whitespace-only names are rejected.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("配方名称不能为空", nameof(name));

        // CreatedAt and ModifiedAt come from two separate UtcNow reads, so they can differ by a
        // few ticks. The step list starts empty.
        var recipe = new InspectionRecipe(
            Id: Guid.NewGuid(),
            Name: name,
            CreatedAt: DateTime.UtcNow,
            ModifiedAt: DateTime.UtcNow,
            Steps: new List<RecipeStep>().AsReadOnly());

        _logger.Info("已创建配方: {RecipeName}, Id={RecipeId}", name, recipe.Id);
        return recipe;
    }

    /// <inheritdoc />
    public RecipeStep RecordCurrentStep(InspectionRecipe recipe, PipelineModel pipeline)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(pipeline);

        // The three states are read separately, at call time.
        var motionState = _appStateService.MotionState;
        var raySourceState = _appStateService.RaySourceState;
        var detectorState = _appStateService.DetectorState;

        // StepIndex equals the current step count. A recipe with 3 steps gives index 3, which
        // matches the step's position only if the caller appends it.
        var step = new RecipeStep(
            StepIndex: recipe.Steps.Count,
            MotionState: motionState,
            RaySourceState: raySourceState,
            DetectorState: detectorState,
            Pipeline: pipeline);

        _logger.Info(
            "已记录配方步骤: StepIndex={StepIndex}, Recipe={RecipeName}",
            step.StepIndex, recipe.Name);

        return step;
    }

    /// <inheritdoc />
    public async Task SaveAsync(InspectionRecipe recipe, string filePath)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(filePath);

        // This is the same plain ".." substring test as in MatrixService, made before any write.
        if (filePath.Contains("..", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("文件路径包含不安全的路径遍历字符: " + filePath);

        // With these options enums are written as numbers, and indentation is the only setting
        // changed.
        var json = JsonSerializer.Serialize(recipe, _jsonOptions);
        await File.WriteAllTextAsync(filePath, json).ConfigureAwait(false);

        _logger.Info("已保存配方到文件: {FilePath}, Recipe={RecipeName}", filePath, recipe.Name);
    }

    /// <inheritdoc />
    public async Task<InspectionRecipe> LoadAsync(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"配方文件不存在: {filePath}", filePath);

        string json;
        try
        {
            // Read errors are wrapped as InvalidDataException. A FileNotFoundException raised
            // after the Exists check passes through unwrapped.
            json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            throw new InvalidDataException($"无法读取配方文件: {filePath}", ex);
        }

        InspectionRecipe? recipe;
        try
        {
            // A syntax error becomes InvalidDataException naming the file, with the JsonException
            // kept inside.
            recipe = JsonSerializer.Deserialize<InspectionRecipe>(json, _jsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"配方文件 JSON 格式无效: {filePath}", ex);
        }

        if (recipe is null)
            throw new InvalidDataException($"配方文件反序列化结果为 null: {filePath}");

        // Only a non-blank name and a non-null step list are required. The steps' contents are not
        // checked.
        if (string.IsNullOrWhiteSpace(recipe.Name))
            throw new InvalidDataException($"配方文件数据不完整，缺少名称: {filePath}");

        if (recipe.Steps is null)
            throw new InvalidDataException($"配方文件数据不完整，缺少步骤列表: {filePath}");

        _logger.Info(
            "已加载配方: {FilePath}, Recipe={RecipeName}, Steps={StepCount}",
            filePath, recipe.Name, recipe.Steps.Count);

        return recipe;
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(InspectionRecipe recipe, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        _logger.Info("开始执行配方: {RecipeName}, 共 {StepCount} 步",
            recipe.Name, recipe.Steps.Count);

        // The handle is signalled at the start, so a Pause left over from an earlier run does not
        // block this one at its first step.
        _pauseHandle.Set();

        // For an empty recipe the loop never runs, and the state goes straight to Completed with
        // index 0 of 0.
        _appStateService.UpdateRecipeExecutionState(
            new RecipeExecutionState(
                CurrentStepIndex: 0,
                TotalSteps: recipe.Steps.Count,
                Status: RecipeExecutionStatus.Running,
                RecipeName: recipe.Name));

        try
        {
            for (var i = 0; i < recipe.Steps.Count; i++)
            {
                // Cancellation is checked before waiting. Wait blocks the calling thread while
                // paused, and it throws OperationCanceledException if the token fires during the
                // pause; the outer catch handles that exception.
                cancellationToken.ThrowIfCancellationRequested();
                _pauseHandle.Wait(cancellationToken);

                var step = recipe.Steps[i];

                _appStateService.UpdateRecipeExecutionState(
                    new RecipeExecutionState(
                        CurrentStepIndex: i,
                        TotalSteps: recipe.Steps.Count,
                        Status: RecipeExecutionStatus.Running,
                        RecipeName: recipe.Name));

                // The log counts steps from 1, while the published state counts from 0.
                _logger.Info(
                    "执行配方步骤 {StepIndex}/{TotalSteps}: Recipe={RecipeName}",
                    i + 1, recipe.Steps.Count, recipe.Name);

                try
                {
                    await ExecuteStepAsync(step, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation reaches the outer handler and is not recorded
                    // as a step failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // After a step fails, the state is set to Error at that 0-based index. System
                    // state is set to Idle mode with IsXRayActive true and a message naming the
                    // step.
                    _logger.Error(ex, "配方步骤 {StepIndex} 执行失败: Recipe={RecipeName}", i, recipe.Name);

                    _appStateService.UpdateRecipeExecutionState(
                        new RecipeExecutionState(
                            CurrentStepIndex: i,
                            TotalSteps: recipe.Steps.Count,
                            Status: RecipeExecutionStatus.Error,
                            RecipeName: recipe.Name));

                    _appStateService.UpdateSystemState(
                        new SystemState(
                            CurrentMode: OperationMode.Idle,
                            IsXRayActive: true,
                            StatusMessage: $"配方 '{recipe.Name}' 步骤 {i} 执行失败: {ex.Message}"));

                    // The method ends normally here. Callers learn of the failure only from the
                    // published state, and the Completed state is never set.
                    return;
                }
            }

            // Completed is published with CurrentStepIndex equal to TotalSteps, for example 5 of
            // 5.
            _appStateService.UpdateRecipeExecutionState(
                new RecipeExecutionState(
                    CurrentStepIndex: recipe.Steps.Count,
                    TotalSteps: recipe.Steps.Count,
                    Status: RecipeExecutionStatus.Completed,
                    RecipeName: recipe.Name));

            _logger.Info("配方执行完成: {RecipeName}", recipe.Name);
        }
        catch (OperationCanceledException)
        {
            _logger.Info("配方执行已取消: {RecipeName}", recipe.Name);

            // Cancellation sets the state back to Idle at index 0, then rethrows so the caller
            // still sees the cancellation.
            _appStateService.UpdateRecipeExecutionState(
                new RecipeExecutionState(
                    CurrentStepIndex: 0,
                    TotalSteps: recipe.Steps.Count,
                    Status: RecipeExecutionStatus.Idle,
                    RecipeName: recipe.Name));

            throw;
        }
    }

    /// <inheritdoc />
    public void Pause()
    {
        // Resetting the handle stops the loop only at its next step check. The state changes only
        // if a run is Running, so a pause while idle just leaves the handle reset until the next
        // ExecuteAsync sets it again.
        _pauseHandle.Reset();

        var state = _appStateService.RecipeExecutionState;
        if (state.Status == RecipeExecutionStatus.Running)
        {
            _appStateService.UpdateRecipeExecutionState(
                state with { Status = RecipeExecutionStatus.Paused });
        }

        _logger.Info("配方执行已暂停");
    }

    /// <inheritdoc />
    public void Resume()
    {
        // The state changes only if it is Paused, but the handle is set in every case, so Resume
        // always releases a waiting loop.
        var state = _appStateService.RecipeExecutionState;
        if (state.Status == RecipeExecutionStatus.Paused)
        {
            _appStateService.UpdateRecipeExecutionState(
                state with { Status = RecipeExecutionStatus.Running });
        }

        _pauseHandle.Set();
        _logger.Info("配方执行已恢复");
    }

    /// <summary>
    /// 执行单个配方步骤：恢复设备状态。
    /// </summary>
    private async Task ExecuteStepAsync(RecipeStep step, CancellationToken cancellationToken)
    {
        // The stored snapshots are written back in a fixed order: motion, then ray source, then
        // detector.
        _appStateService.UpdateMotionState(step.MotionState);
        _appStateService.UpdateRaySourceState(step.RaySourceState);
        _appStateService.UpdateDetectorState(step.DetectorState);

        _logger.Info("步骤 {StepIndex}: 已更新设备状态，Pipeline '{PipelineName}' 执行待实现",
            step.StepIndex, step.Pipeline?.Name ?? "N/A");

        await Task.CompletedTask;
    }

    /// <summary>
    /// Static, so it is initialized before any instance method can use it, even though it is
    /// declared after them.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
}
