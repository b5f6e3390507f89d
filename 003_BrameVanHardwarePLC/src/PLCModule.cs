/*
 * Prism module that registers the PLC client, the PlcService singleton and ConfigLoader, the same
 * registrations that RegisterPlcServices makes.
 */
using Microsoft.Extensions.Configuration;
using Prism.Ioc;
using Prism.Modularity;
using System.Windows;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.PLC.Views;
using BrameVan.Hardware.Plc.Abstractions;
using BrameVan.Hardware.Plc.Core;
using BrameVan.Hardware.Plc.Services;

namespace BrameVan.Hardware.PLC
{
    public class PLCModule : IModule
    {
        /// <summary>
        /// Does nothing on load, so the PLC stays unconnected until something calls
        /// PlcService.InitializeAsync.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }


        public void RegisterTypes(IContainerRegistry containerRegistry)
        {

            containerRegistry.Register<IPlcClient, S7PlcClient>();
            containerRegistry.RegisterSingleton<PlcService>();
            containerRegistry.Register<BrameVan.Hardware.PLC.Helpers.ConfigLoader>();

        }
    }
}
