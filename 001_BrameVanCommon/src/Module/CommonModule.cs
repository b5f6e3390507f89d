/*
 * Registers the common services with Prism's container. The logger and the SQLite context are
 * singletons, while the PDF viewer and the language view model are created again on each resolve.
 * The SQLite config is read from App.config once, during registration, so later changes to the
 * file are not seen. OnInitialized does nothing.
 */
using BrameVan.Common.Database.Implementations;
using BrameVan.Common.Database.Interfaces;
using BrameVan.Common.Helpers;
using BrameVan.Common.Localization.ViewModels;
using BrameVan.Common.Logging.Implementations;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Common.PdfViewer.Implementations;
using BrameVan.Common.PdfViewer.Interfaces;
using Prism.Ioc;
using Prism.Modularity;

namespace BrameVan.Common.Module
{
    /// <summary>
    /// 通用模块
    /// </summary>
    public class CommonModule : IModule
    {
        /// <summary>
        /// 模块初始化完成后调用
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        /// <summary>
        /// 向 DI 容器注册类型
        /// </summary>
        /// <param name="containerRegistry">容器注册器</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 日志服务（SerilogInitializer.Initialize 须先于首次解析运行）
            containerRegistry.RegisterSingleton<ILoggerService, SerilogLoggerService>();
            // SQLite 配置与共享上下文（单连接，全程序一个实例）
            containerRegistry.RegisterInstance(ConfigLoader.LoadSqliteConfig());
            // As a singleton, every consumer of IDbContext shares one SqliteContext for the
            // application's lifetime.
            containerRegistry.RegisterSingleton<IDbContext, SqliteContext>();
            // PDF 查看与界面语言切换 | PDF viewing and the UI language switcher
            containerRegistry.Register<IPdfViewerService, SystemPdfViewerService>();
            // Registered to its own concrete type without singleton scope, so each resolve gives a
            // separate view model.
            containerRegistry.Register<LanguageSwitcherViewModel>();
        }
    }
}
