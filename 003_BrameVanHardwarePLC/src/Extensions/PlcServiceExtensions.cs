/*
 * Prism container extensions that register the PLC client, the PlcService singleton and
 * ConfigLoader, and then let callers resolve and connect that singleton. RegisterPlcServices must
 * run during registration before InitializePlcServiceAsync or GetPlcService can resolve
 * PlcService.
 */
using Prism.Ioc;
using System;
using System.Threading.Tasks;
using BrameVan.Hardware.Plc.Abstractions;
using BrameVan.Hardware.Plc.Core;
using BrameVan.Hardware.Plc.Services;

namespace BrameVan.Hardware.PLC.Extensions
{
    public static class PlcServiceExtensions
    {
        /// <summary>
        /// IPlcClient is transient but PlcService is a singleton, so the one client PlcService
        /// receives on first resolve is the one it keeps. The method returns the registry so calls
        /// can be chained.
        /// </summary>
        public static IContainerRegistry RegisterPlcServices(this IContainerRegistry containerRegistry)
        {
            if (containerRegistry == null)
            {
                throw new ArgumentNullException(nameof(containerRegistry), "容器注册器不能为空 | Container registry cannot be null");
            }

            // 注册 PLC 客户端 (Transient)
            // Register PLC client (Transient)
            containerRegistry.Register<IPlcClient, S7PlcClient>();

            // 注册 PlcService (Singleton)
            // Register PlcService (Singleton)
            containerRegistry.RegisterSingleton<PlcService>();

            // 注册 ConfigLoader (如果需要在DI中使用)
            // Register ConfigLoader (if needed in DI)
            containerRegistry.Register<PLC.Helpers.ConfigLoader>();

            return containerRegistry;
        }

        public static async Task<bool> InitializePlcServiceAsync(
            this IContainerProvider containerProvider,
            PLC.Configs.PlcConfig config)
        {
            if (containerProvider == null)
            {
                throw new ArgumentNullException(nameof(containerProvider), "容器提供者不能为空 | Container provider cannot be null");
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config), "PLC 配置不能为空 | PLC configuration cannot be null");
            }

            // Resolving creates the singleton on first use. The bool comes from
            // PlcService.InitializeAsync, which returns false rather than throwing on connect
            // errors.
            var plcService = containerProvider.Resolve<PlcService>();
            return await plcService.InitializeAsync(config);
        }

        public static PlcService GetPlcService(this IContainerProvider containerProvider)
        {
            if (containerProvider == null)
            {
                throw new ArgumentNullException(nameof(containerProvider), "容器提供者不能为空 | Container provider cannot be null");
            }

            // Returns the same instance that InitializePlcServiceAsync connected, if that method
            // has run.
            return containerProvider.Resolve<PlcService>();
        }
    }
}
