using BrameVan.Models;

namespace BrameVan.Services.Cnc;

/// <summary>
/// CNC 程序编辑（不可变程序，每次编辑返回新程序）与 *.xp 文件读写
/// CNC program editing (each edit returns a new immutable program) and *.xp files
/// </summary>
public interface ICncProgramService
{
    CncProgram CreateProgram(string name);
    CncNode CreateNode(CncNodeType type);
    CncProgram InsertNode(CncProgram program, int afterIndex, CncNode node);
    CncProgram RemoveNode(CncProgram program, int index);
    CncProgram UpdateNode(CncProgram program, int index, CncNode updatedNode);
    CncProgram MoveNode(CncProgram program, int fromIndex, int toIndex);
    Task SaveAsync(CncProgram program, string filePath);
    Task<CncProgram> LoadAsync(string filePath);
}
