/*
 * Builds rectangular grids of cells, edits them, and writes them to and reads them from JSON
 * files. Each editing method returns a new layout made with a `with` copy, so the layout passed in
 * keeps its own values. Cells are held in row-major order, so cell (r, c) sits at index r *
 * Columns + c. BuildCells creates that order, and GetCell and ToggleCellEnabled rely on it.
 * SaveAsync goes through Serialize and LoadAsync through Deserialize, and both use one shared
 * options object, so enums are written and read back as names.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameVan.Models;

namespace BrameVan.Services.Matrix;

/// <summary>
/// 矩阵服务实现。
/// 提供矩阵布局的纯计算操作：创建、单元格管理、CNC 关联、JSON 序列化/反序列化。
/// </summary>
public class MatrixService : IMatrixService
{
    /// <summary>
    /// Indented output, null properties left out on write, and enums written as their names.
    /// Serialize and Deserialize must share this instance so that a saved file parses back with the
    /// same enum handling.
    /// </summary>
    private static readonly JsonSerializerOptions MatrixJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Module-scoped logger obtained through ForModule in the constructor.
    /// </summary>
    private readonly ILoggerService _logger;

    /// <summary>
    /// 构造矩阵服务。
    /// </summary>
    /// <param name="logger">日志服务</param>
    public MatrixService(ILoggerService logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger.ForModule<MatrixService>();

        _logger.Info("MatrixService 已初始化 | MatrixService initialized");
    }

    /// <inheritdoc />
    public MatrixLayout CreateLayout(int rows, int columns, double rowSpacing, double columnSpacing)
    {
        // The check runs before BuildCells. Without it, rows = -2 and columns = -3 would give a
        // positive capacity of 6, the loops would not run, and an empty cell list would be built
        // silently.
        ValidateDimensions(rows, columns);

        // New layouts start at offset (0, 0), so a cell's X is just column * columnSpacing. For
        // example, column 3 with a spacing of 2.5 gives X = 7.5.
        var cells = BuildCells(rows, columns, rowSpacing, columnSpacing, startOffsetX: 0, startOffsetY: 0);

        var layout = new MatrixLayout(
            Id: Guid.NewGuid(),
            Rows: rows,
            Columns: columns,
            RowSpacing: rowSpacing,
            ColumnSpacing: columnSpacing,
            StartOffsetX: 0,
            StartOffsetY: 0,
            CncProgramPath: string.Empty,
            Cells: cells);

        _logger.Info(
            "已创建矩阵布局 | Created matrix layout: Id={LayoutId}, Rows={Rows}, Columns={Columns}",
            layout.Id, rows, columns);

        return layout;
    }

    /// <inheritdoc />
    public MatrixLayout UpdateLayout(MatrixLayout layout, int rows, int columns, double rowSpacing, double columnSpacing)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ValidateDimensions(rows, columns);

        // The copy keeps Id, the offsets and CncProgramPath, but Cells is rebuilt from scratch.
        // Any earlier toggles and cell statuses therefore return to their defaults, even when rows
        // and columns are unchanged.
        var updatedLayout = layout with
        {
            Rows = rows,
            Columns = columns,
            RowSpacing = rowSpacing,
            ColumnSpacing = columnSpacing,
            Cells = BuildCells(rows, columns, rowSpacing, columnSpacing, layout.StartOffsetX, layout.StartOffsetY)
        };

        _logger.Info(
            "已更新矩阵布局 | Updated matrix layout: Id={LayoutId}, Rows={Rows}, Columns={Columns}",
            layout.Id, rows, columns);

        return updatedLayout;
    }

    /// <inheritdoc />
    public MatrixCell GetCell(MatrixLayout layout, int row, int column)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ValidateCellCoordinates(layout, row, column);

        // Row-major index. In a layout with 4 columns, row 2, column 1 gives 2 * 4 + 1 = 9. This
        // relies on Cells holding Rows * Columns entries; a shorter list makes the indexer throw.
        var index = row * layout.Columns + column;
        return layout.Cells[index];
    }

    /// <inheritdoc />
    public MatrixLayout ToggleCellEnabled(MatrixLayout layout, int row, int column)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ValidateCellCoordinates(layout, row, column);

        var index = row * layout.Columns + column;
        // A new list is built because Cells is read-only. Every other cell is carried over
        // unchanged, in the same order, so row-major indexing still holds.
        var newCells = new List<MatrixCell>(layout.Cells.Count);

        for (var i = 0; i < layout.Cells.Count; i++)
        {
            if (i == index)
            {
                var cell = layout.Cells[i];
                // Only IsEnabled flips. Row, Column, X, Y, Status and numbering keep their values.
                newCells.Add(cell with { IsEnabled = !cell.IsEnabled });
            }
            else
            {
                newCells.Add(layout.Cells[i]);
            }
        }

        // Wrapping in AsReadOnly stops callers from adding or removing cells through the returned
        // layout.
        var updatedLayout = layout with { Cells = newCells.AsReadOnly() };

        _logger.Info(
            "已切换单元格启用状态 | Toggled cell enabled state: Row={Row}, Column={Column}, IsEnabled={IsEnabled}",
            row, column, updatedLayout.Cells[index].IsEnabled);

        return updatedLayout;
    }

    /// <inheritdoc />
    public MatrixLayout AssociateCncProgram(MatrixLayout layout, CncProgram program)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(program);

        // Only the program's Name is kept, and it goes into CncProgramPath. Nothing else from the
        // program is stored in the layout.
        var updatedLayout = layout with { CncProgramPath = program.Name };

        _logger.Info(
            "已关联 CNC 程序到矩阵布局 | Associated CNC program with matrix layout: LayoutId={LayoutId}, Program={ProgramName}",
            layout.Id, program.Name);

        return updatedLayout;
    }

    /// <inheritdoc />
    public async Task SaveAsync(MatrixLayout layout, string filePath)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(filePath);

        // This is a plain substring test made before any write. Any path containing "..",
        // including a file name such as "a..json", throws UnauthorizedAccessException.
        if (filePath.Contains("..", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("文件路径包含不安全的路径遍历字符 | File path contains unsafe path traversal characters: " + filePath);

        var json = Serialize(layout);
        // The file is created, or overwritten if it exists. The log runs only after the write
        // finishes.
        await File.WriteAllTextAsync(filePath, json).ConfigureAwait(false);

        _logger.Info("已保存矩阵布局到文件 | Saved matrix layout to file: {FilePath}, LayoutId={LayoutId}",
            filePath, layout.Id);
    }

    /// <inheritdoc />
    public async Task<MatrixLayout> LoadAsync(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        // The same ".." test runs before the existence check, so such a path is refused even if
        // the file is there.
        if (filePath.Contains("..", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("文件路径包含不安全的路径遍历字符 | File path contains unsafe path traversal characters: " + filePath);

        if (!File.Exists(filePath))
            throw new FileNotFoundException("矩阵布局文件不存在 | Matrix layout file not found: " + filePath, filePath);

        string json;
        try
        {
            // Read errors are wrapped as InvalidDataException. A FileNotFoundException, for
            // example from the file vanishing after the Exists check, passes through unwrapped
            // because of the filter.
            json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            throw new InvalidDataException("无法读取矩阵布局文件 | Cannot read matrix layout file: " + filePath, ex);
        }

        // Deserialize checks the content, so LoadAsync returns only a layout with positive Rows
        // and Columns and a non-null Cells.
        var layout = Deserialize(json);

        _logger.Info("已加载矩阵布局 | Loaded matrix layout: {FilePath}, LayoutId={LayoutId}, Rows={Rows}, Columns={Columns}",
            filePath, layout.Id, layout.Rows, layout.Columns);

        return layout;
    }

    /// <inheritdoc />
    public string Serialize(MatrixLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        return JsonSerializer.Serialize(layout, MatrixJsonOptions);
    }

    /// <inheritdoc />
    public MatrixLayout Deserialize(string json)
    {
        // Null, empty or whitespace-only text is rejected before the parser sees it.
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException("JSON 字符串为空 | JSON string is empty");

        MatrixLayout? layout;
        try
        {
            // Parse errors become InvalidDataException with the JsonException kept as the inner
            // exception, so callers deal with a single exception type.
            layout = JsonSerializer.Deserialize<MatrixLayout>(json, MatrixJsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("矩阵布局 JSON 格式无效 | Invalid matrix layout JSON format: " + ex.Message, ex);
        }

        // The JSON literal null parses without error but yields a null layout, which this check
        // catches.
        if (layout is null)
            throw new InvalidDataException("反序列化结果为 null | Deserialization result is null");

        if (layout.Rows <= 0)
            throw new InvalidDataException("矩阵布局数据不完整，行数无效 | Matrix layout data incomplete, invalid Rows");

        if (layout.Columns <= 0)
            throw new InvalidDataException("矩阵布局数据不完整，列数无效 | Matrix layout data incomplete, invalid Columns");

        // Only the presence of Cells is checked. Its count is not compared with Rows * Columns.
        if (layout.Cells is null)
            throw new InvalidDataException("矩阵布局数据不完整，缺少单元格列表 | Matrix layout data incomplete, missing Cells");

        return layout;
    }

    /// <summary>
    /// 构建单元格列表，按行优先顺序排列。
    /// </summary>
    internal static IReadOnlyList<MatrixCell> BuildCells(int rows, int columns, double rowSpacing, double columnSpacing, double startOffsetX, double startOffsetY)
    {
        // The capacity is set to the final count, so the list is never resized while it fills.
        var cells = new List<MatrixCell>(rows * columns);

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < columns; c++)
            {
                // Position = offset + index * spacing. With offset (10, 5), row spacing 2 and
                // column spacing 3, cell (1, 2) gets X = 10 + 2 * 3 = 16 and Y = 5 + 1 * 2 = 7.
                // Each cell starts enabled, NotExecuted, and with empty numbering.
                cells.Add(new MatrixCell(
                    Row: r,
                    Column: c,
                    X: startOffsetX + c * columnSpacing,
                    Y: startOffsetY + r * rowSpacing,
                    IsEnabled: true,
                    Status: MatrixCellStatus.NotExecuted,
                    UniqueNumbering: string.Empty));
            }
        }

        return cells.AsReadOnly();
    }

    /// <summary>
    /// 验证矩阵尺寸参数是否合法。
    /// </summary>
    private static void ValidateDimensions(int rows, int columns)
    {
        // Rows are checked first, so when both values are invalid the exception names rows.
        if (rows <= 0)
            throw new ArgumentOutOfRangeException(nameof(rows), $"行数必须大于 0 | Rows must be greater than 0: {rows}");

        if (columns <= 0)
            throw new ArgumentOutOfRangeException(nameof(columns), $"列数必须大于 0 | Columns must be greater than 0: {columns}");
    }

    /// <summary>
    /// 验证单元格坐标是否在矩阵范围内。
    /// </summary>
    private static void ValidateCellCoordinates(MatrixLayout layout, int row, int column)
    {
        // Valid indices run from 0 inclusive to Rows or Columns exclusive.
        if (row < 0 || row >= layout.Rows)
            throw new ArgumentOutOfRangeException(nameof(row), $"行索引超出范围 | Row index out of range: {row}, Rows={layout.Rows}");

        if (column < 0 || column >= layout.Columns)
            throw new ArgumentOutOfRangeException(nameof(column), $"列索引超出范围 | Column index out of range: {column}, Columns={layout.Columns}");
    }
}
