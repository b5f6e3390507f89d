/*
 * Resolves where the application keeps its data. The root is read once at construction from a
 * per-user text file under local application data. It falls back to a BrameVan folder in My
 * Documents when that file is missing or blank. The Plan, Tools, Results and Report paths are
 * rebuilt from the current root on every read, so they follow a saved change at once.
 */
using System.IO;

namespace BrameVan.Services.Storage;

/// <summary>
/// 数据根目录服务：根目录保存在本机用户配置文件中；程序（Plan）、模块（Tools）、结果（Results）
/// 与报告（Report）目录位于其下
/// Data root service: the root is kept in a per-user settings file; Plan, Tools, Results and Report sit under it.
/// </summary>
public class XpDataPathService : IXpDataPathService
{
    private readonly string _settingsFile;
    private string _rootPath;

    [Unity.InjectionConstructor]
    public XpDataPathService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameVan", "data-root.txt"))
    {
    }

    public XpDataPathService(string settingsFile)
    {
        _settingsFile = settingsFile;
        // Surrounding whitespace is trimmed, so a settings file holding only blank lines counts as
        // empty and the default root is used.
        var saved = File.Exists(settingsFile) ? File.ReadAllText(settingsFile).Trim() : string.Empty;
        _rootPath = string.IsNullOrEmpty(saved) ? DefaultRootPath : saved;
    }

    public string RootPath => _rootPath;
    public string DefaultRootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrameVan");
    public string PlanPath => Path.Combine(_rootPath, "Plan");
    public string ToolsPath => Path.Combine(_rootPath, "Tools");
    public string DataPath => Path.Combine(_rootPath, "Results");
    public string ReportPath => Path.Combine(_rootPath, "Report");

    /// <summary>保存为完整路径并创建目录 | Saves the full path and creates the folder</summary>
    public void SaveRootPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("数据根目录不能为空 | The data root cannot be empty", nameof(path));
        var fullPath = Path.GetFullPath(path.Trim());
        Directory.CreateDirectory(fullPath);
        // The settings folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
        File.WriteAllText(_settingsFile, fullPath);
        // The root switches only after the file write succeeds, so a failed write leaves the
        // previous root in effect.
        _rootPath = fullPath;
    }
}
