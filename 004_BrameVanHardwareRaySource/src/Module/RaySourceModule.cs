/*
 * A Prism module that wires the ray-source services into the container. RegisterTypes loads the
 * configuration once and registers that object as the instance every consumer receives. It then
 * registers the factory and the service as singletons, so all view models share one service and
 * the single source it holds. OnInitialized, which Prism calls after registration, only logs.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Services;
using BrameVan.Hardware.RaySource.Config;
using BrameVan.Hardware.RaySource.Factories;

namespace BrameVan.Hardware.RaySource.Module
{
    /// <summary>
    /// 射线源控制模块
    /// </summary>
    [Prism.Modularity.Module(ModuleName = "RaySourceModule")]
    public class RaySourceModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            Console.WriteLine("[RaySourceModule] 模块已初始化");
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 加载配置
            RaySourceConfig config = ConfigLoader.LoadConfig();
            containerRegistry.RegisterInstance(config);

            // 注册射线源工厂
            containerRegistry.RegisterSingleton<IRaySourceFactory, RaySourceFactory>();

            // 注册射线源服务
            containerRegistry.RegisterSingleton<IRaySourceService, RaySourceService>();

            Console.WriteLine("[RaySourceModule] 类型注册完成");
        }
    }
}
