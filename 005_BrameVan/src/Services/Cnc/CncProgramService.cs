using System.IO;
using System.Text.Json;
using BrameVan.Models;

namespace BrameVan.Services.Cnc;

/// <summary>
/// CNC 程序服务：在不可变程序上插入、删除、移动、更新节点（每次编辑后按位置重排 Index），
/// 并以 JSON 保存与加载 *.xp（节点类型由 CncNode 声明的标签区分）
/// CNC program service: edits return a new program with node indexes renumbered by position;
/// *.xp files are JSON, with each node's type written as the tag CncNode declares.
/// </summary>
public class CncProgramService : ICncProgramService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILoggerService _logger;

    public CncProgramService(ILoggerService logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForModule<CncProgramService>();
    }

    public CncProgram CreateProgram(string name)
    {
        var now = DateTime.UtcNow;
        return new CncProgram(Guid.NewGuid(), name, now, now, Array.Empty<CncNode>());
    }

    public CncNode CreateNode(CncNodeType type)
    {
        var id = Guid.NewGuid();
        var name = type.ToString();
        return type switch
        {
            CncNodeType.ReferencePoint => new ReferencePointNode(id, 0, name),
            CncNodeType.SaveNodeWithImage => new SaveNodeWithImageNode(id, 0, name, MotionState.Default, RaySourceState.Default, DetectorState.Default, string.Empty),
            CncNodeType.SaveNode => new SaveNodeNode(id, 0, name, MotionState.Default, RaySourceState.Default, DetectorState.Default),
            CncNodeType.SavePosition => new SavePositionNode(id, 0, name, MotionState.Default),
            CncNodeType.InspectionModule => new InspectionModuleNode(id, 0, name, new PipelineModel { Name = name }),
            CncNodeType.InspectionMarker => new InspectionMarkerNode(id, 0, name, string.Empty, 0, 0),
            CncNodeType.PauseDialog => new PauseDialogNode(id, 0, name, name, string.Empty),
            CncNodeType.WaitDelay => new WaitDelayNode(id, 0, name, 1000),
            CncNodeType.CompleteProgram => new CompleteProgramNode(id, 0, name),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "未知节点类型 | Unknown node type")
        };
    }

    /// <summary>afterIndex 为 -1 时插入到最前 | An afterIndex of -1 inserts at the front</summary>
    public CncProgram InsertNode(CncProgram program, int afterIndex, CncNode node)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(node);
        if (afterIndex < -1 || afterIndex >= program.Nodes.Count)
            throw new ArgumentOutOfRangeException(nameof(afterIndex));
        if (program.Nodes.Any(n => n.Id == node.Id))
            throw new InvalidOperationException("节点已在程序中 | The node is already in the program");
        var nodes = program.Nodes.ToList();
        nodes.Insert(afterIndex + 1, node);
        return WithNodes(program, nodes);
    }

    public CncProgram RemoveNode(CncProgram program, int index)
    {
        ArgumentNullException.ThrowIfNull(program);
        CheckIndex(program, index, nameof(index));
        var nodes = program.Nodes.ToList();
        nodes.RemoveAt(index);
        return WithNodes(program, nodes);
    }

    public CncProgram UpdateNode(CncProgram program, int index, CncNode updatedNode)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(updatedNode);
        CheckIndex(program, index, nameof(index));
        var nodes = program.Nodes.ToList();
        nodes[index] = updatedNode;
        return WithNodes(program, nodes);
    }

    public CncProgram MoveNode(CncProgram program, int fromIndex, int toIndex)
    {
        ArgumentNullException.ThrowIfNull(program);
        CheckIndex(program, fromIndex, nameof(fromIndex));
        CheckIndex(program, toIndex, nameof(toIndex));
        var nodes = program.Nodes.ToList();
        var node = nodes[fromIndex];
        nodes.RemoveAt(fromIndex);
        nodes.Insert(toIndex, node);
        return WithNodes(program, nodes);
    }

    public async Task SaveAsync(CncProgram program, string filePath)
    {
        ArgumentNullException.ThrowIfNull(program);
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, program, JsonOptions).ConfigureAwait(false);
        _logger.Info("CNC 程序已保存 | CNC program saved: {Path}, {Count} nodes", filePath, program.Nodes.Count);
    }

    public async Task<CncProgram> LoadAsync(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var program = await JsonSerializer.DeserializeAsync<CncProgram>(stream, JsonOptions).ConfigureAwait(false)
            ?? throw new InvalidDataException("CNC 程序文件为空 | The CNC program file is empty: " + filePath);
        _logger.Info("CNC 程序已加载 | CNC program loaded: {Path}, {Count} nodes", filePath, program.Nodes.Count);
        return program;
    }

    private static void CheckIndex(CncProgram program, int index, string name)
    {
        if (index < 0 || index >= program.Nodes.Count) throw new ArgumentOutOfRangeException(name);
    }

    private static CncProgram WithNodes(CncProgram program, List<CncNode> nodes)
        => program with
        {
            Nodes = nodes.Select((n, i) => n.Index == i ? n : n with { Index = i }).ToList().AsReadOnly(),
            UpdatedAt = DateTime.UtcNow
        };
}
