/*
 * Registers the detector types with the Prism container. The factory is transient, so each resolve
 * creates a new instance. The detector service is a single shared instance. Both steps write a
 * line to the console.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using BrameVan.Hardware.Detector.Factories;
using BrameVan.Hardware.Detector.Services;

namespace BrameVan.Hardware.Detector.Module
{
    /// <summary>
    /// Prism identifies this module in its module catalog by this name.
    /// </summary>
    [Module(ModuleName = "DetectorModule")]
    public class DetectorModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // 在 Shell 初始化后，模块从这里进行初始化
            Console.WriteLine("[DetectorModule] 模块已初始化 | Module initialized");
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 在 Module 初始化之前调用，将模块中的对象注册到容器中。

            // 注册探测器工厂为瞬态（每次请求都创建新实例）
            containerRegistry.Register<IDetectorFactory, DetectorFactory>();

            // 注册探测器服务为单例（应用程序范围内共享一个实例）
            containerRegistry.RegisterSingleton<IDetectorService, DetectorService>();

            Console.WriteLine("[DetectorModule] 类型注册完成 | Type registration completed");
        }
    }
}
