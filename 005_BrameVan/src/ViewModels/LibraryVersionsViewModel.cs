/*
 * Builds a fixed list of library versions for display, once, when the view model is constructed.
 * The entry assembly's version becomes AppVersion. Each named managed assembly is looked up among
 * the loaded assemblies, or loaded by name, and becomes a LibraryVersionItem. An OpenCV native
 * version is then read from a text file beside the executable. Items appear in Libraries in call
 * order, and managed lookups that fail still add a placeholder entry, while the OpenCV step adds
 * nothing on any miss.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using Prism.Mvvm;

namespace BrameVan.ViewModels
{
    /// <summary>
    /// 单个库的版本信息
    /// <para>Category: 分类 (通信/公共库 | 图像处理库 | 相机库 | UI 框架 | 硬件库 | 运行时)</para>
    /// <para>Name: 库名称</para>
    /// <para>Version: 版本字符串</para>
    /// <para>Path: DLL 文件路径</para>
    /// </summary>
    public class LibraryVersionItem : BindableBase
    {
        /// <summary>
        /// These auto-properties raise no change notification, so values are set once through an
        /// object initializer before the item is added.
        /// </summary>
        public string Category { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// 扫描当前 AppDomain 中已加载的各 DLL 文件，读取版本信息。
    /// </summary>
    public class LibraryVersionsViewModel : BindableBase
    {
        /// <summary>应用程序版本（取自程序集版本号）</summary>
        public string AppVersion { get; }

        /// <summary>每个库的独立版本列表</summary>
        public ObservableCollection<LibraryVersionItem> Libraries { get; } = new();

        public LibraryVersionsViewModel()
        {
            // If the entry assembly or its version is null, AppVersion shows "未知".
            var entryAssembly = Assembly.GetEntryAssembly();
            AppVersion = entryAssembly?.GetName().Version?.ToString() ?? "未知";
            // This runs synchronously in the constructor, so any assembly loads and file reads
            // happen on the constructing thread.
            LoadLibraryVersions();
        }

        private void LoadLibraryVersions()
        {
            // ── 通信/公共库 ──
            AddAssemblyInfo("通信/公共库", "BrameVan.Common");
            // Each managed lookup adds one entry, so the on-screen order and grouping follow the
            // order of these calls.
            AddAssemblyInfo("通信/公共库", "BR.AN.PviServices");
            AddAssemblyInfo("通信/公共库", "Prism.DryIoc");
            AddAssemblyInfo("通信/公共库", "Prism");
            AddAssemblyInfo("通信/公共库", "DryIoc");
            AddAssemblyInfo("通信/公共库", "Serilog");
            AddAssemblyInfo("通信/公共库", "System.Data.SQLite");
            AddAssemblyInfo("通信/公共库", "Microsoft.Data.Sqlite");

            // ── 图像处理库 ──
            AddAssemblyInfo("图像处理库", "Emgu.CV");
            AddAssemblyInfo("图像处理库", "Emgu.CV.Bitmap");
            AddAssemblyInfo("图像处理库", "Microsoft.ML.OnnxRuntime");
            AddAssemblyInfo("图像处理库", "XP.ImageProcessing.Core");
            AddAssemblyInfo("图像处理库", "XP.ImageProcessing.Processors");
            AddAssemblyInfo("图像处理库", "XP.ImageProcessing.CfgControl");
            AddAssemblyInfo("图像处理库", "XP.ImageProcessing.RoiControl");

            // ── 相机库 ──
            AddAssemblyInfo("相机库", "Basler.Pylon");
            AddAssemblyInfo("相机库", "XP.Camera");

            // ── UI 框架 ──
            AddAssemblyInfo("UI 框架", "Fluent");
            AddAssemblyInfo("UI 框架", "Telerik.Windows.Controls");
            AddAssemblyInfo("UI 框架", "Telerik.Windows.Controls.GridView");
            AddAssemblyInfo("UI 框架", "Telerik.Windows.Controls.Chart");
            AddAssemblyInfo("UI 框架", "Telerik.Windows.Controls.Docking");
            AddAssemblyInfo("UI 框架", "MahApps.Metro");

            // ── 硬件库 ──
            AddAssemblyInfo("硬件库", "BrameVan.Hardware.RaySource");

            // ── 运行时（已加载的框架程序集） ──
            AddAssemblyInfo("运行时", "System.Runtime", useLoaded: true);

            // ── 其他：OpenCV 原生 DLL ──
            AddOpenCvNativeVersion();
        }

        /// <summary>
        /// 添加托管程序集信息
        /// </summary>
        private void AddAssemblyInfo(string category, string assemblyName, bool useLoaded = false)
        {
            try
            {
                Assembly? assembly = null;

                // With useLoaded, only assemblies already loaded count and there is no
                // Assembly.Load fallback, so an unloaded runtime assembly shows "未加载".
                if (useLoaded)
                {
                    // 运行时程序集：从 AppDomain 已加载列表中查找
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // This is an exact, case-sensitive match on the simple name, and the first
                        // matching assembly wins.
                        if (a.GetName().Name == assemblyName)
                        {
                            assembly = a;
                            break;
                        }
                    }
                }
                else
                {
                    // 应用层库：优先从 AppDomain 已加载列表中查找
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (a.GetName().Name == assemblyName)
                        {
                            assembly = a;
                            break;
                        }
                    }

                    // 如果未找到，尝试加载
                    if (assembly == null)
                    {
                        // A successful load stays in the process. A failure is swallowed, so the
                        // entry falls through to "未加载".
                        try { assembly = Assembly.Load(assemblyName); }
                        catch { /* 该库可能未被引用 */ }
                    }
                }

                if (assembly != null)
                {
                    var name = assembly.GetName();
                    // If reading the file version throws, for example because Location is
                    // unusable, the outer catch records the entry as "读取失败".
                    var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                    Libraries.Add(new LibraryVersionItem
                    {
                        Category = category,
                        Name = name.Name ?? assemblyName,
                        Version = fileInfo.FileVersion ?? name.Version?.ToString() ?? "未知",
                        Path = assembly.Location
                    });
                }
                else
                {
                    Libraries.Add(new LibraryVersionItem
                    {
                        Category = category,
                        Name = assemblyName,
                        Version = "未加载",
                        Path = ""
                    });
                }
            }
            catch
            {
                // This catches any failure in lookup, naming or the file version read, and still
                // adds a row.
                Libraries.Add(new LibraryVersionItem
                {
                    Category = category,
                    Name = assemblyName,
                    Version = "读取失败",
                    Path = ""
                });
            }
        }

        /// <summary>
        /// 从 version_string.inc 获取 OpenCV 原生库版本
        /// </summary>
        private void AddOpenCvNativeVersion()
        {
            // Unlike AddAssemblyInfo, any I/O or parsing failure here leaves the list without an
            // OpenCV entry.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var versionFile = System.IO.Path.Combine(baseDir, "version_string.inc");
                if (System.IO.File.Exists(versionFile))
                {
                    var content = System.IO.File.ReadAllText(versionFile);
                    // This takes the first "OpenCV" followed by whitespace and a run of digits and
                    // dots. For example, "OpenCV 4.8.0" yields "4.8.0", and any trailing dot is
                    // kept.
                    var match = System.Text.RegularExpressions.Regex.Match(content, @"OpenCV\s+([\d.]+)");
                    if (match.Success)
                    {
                        // The DLL path is built, not checked for existence. This item is appended
                        // last, after the runtime entry, so it sits apart from the other
                        // image-processing entries.
                        Libraries.Add(new LibraryVersionItem
                        {
                            Category = "图像处理库",
                            Name = "OpenCV (Native/cvextern)",
                            Version = match.Groups[1].Value,
                            Path = System.IO.Path.Combine(baseDir, "cvextern.dll")
                        });
                    }
                }
            }
            catch
            {
                // 忽略
            }
        }
    }
}
