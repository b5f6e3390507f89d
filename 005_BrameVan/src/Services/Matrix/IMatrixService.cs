using BrameVan.Models;

namespace BrameVan.Services.Matrix;

/// <summary>
/// 矩阵布局：创建、更新、单元格启用、关联 CNC 程序、保存与加载
/// Matrix layouts: create, update, enable cells, associate a CNC program, save and load
/// </summary>
public interface IMatrixService
{
    MatrixLayout CreateLayout(int rows, int columns, double rowSpacing, double columnSpacing);
    MatrixLayout UpdateLayout(MatrixLayout layout, int rows, int columns, double rowSpacing, double columnSpacing);
    MatrixCell GetCell(MatrixLayout layout, int row, int column);
    MatrixLayout ToggleCellEnabled(MatrixLayout layout, int row, int column);
    MatrixLayout AssociateCncProgram(MatrixLayout layout, CncProgram program);
    Task SaveAsync(MatrixLayout layout, string filePath);
    Task<MatrixLayout> LoadAsync(string filePath);
    string Serialize(MatrixLayout layout);
    MatrixLayout Deserialize(string json);
}
