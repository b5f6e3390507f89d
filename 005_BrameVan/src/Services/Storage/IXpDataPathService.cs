namespace BrameVan.Services.Storage;

/// <summary>
/// 数据根目录及其下的程序、模块、结果与报告目录
/// The data root and the plan, tools, results and report folders under it
/// </summary>
public interface IXpDataPathService
{
    string RootPath { get; }
    string DefaultRootPath { get; }
    string PlanPath { get; }
    string ToolsPath { get; }
    string DataPath { get; }
    string ReportPath { get; }
    void SaveRootPath(string path);
}
