namespace BrameVan.Models;

/// <summary>
/// 矩阵布局：行列、间距、起点偏移、关联 CNC 程序路径和单元格（按行存放）
/// Matrix layout: rows, columns, spacings, start offset, the associated CNC program path, cells row by row
/// </summary>
public record MatrixLayout(Guid Id, int Rows, int Columns, double RowSpacing, double ColumnSpacing,
    double StartOffsetX, double StartOffsetY, string CncProgramPath, IReadOnlyList<MatrixCell> Cells);

/// <summary>矩阵单元格 | Matrix cell</summary>
public record MatrixCell(int Row, int Column, double X, double Y, bool IsEnabled, MatrixCellStatus Status, string UniqueNumbering);

/// <summary>单元格执行状态 | Cell execution status</summary>
public enum MatrixCellStatus
{
    NotExecuted
}
