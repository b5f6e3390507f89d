/*
 * Starts the application through Prism. RegisterTypes sets up logging and registers services and
 * view models, ConfigureModuleCatalog adds the common and hardware modules, CreateShell resolves
 * the main window, and OnInitialized then resolves and starts the hardware in order. The static
 * Instance lets App reach the running bootstrapper on exit and call Shutdown, which disposes the
 * frame pipeline, detector, ray source, PLC service and navigation panel view model.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Prism;
using Prism.Ioc;
using Prism.Modularity;
using Serilog;
using BrameVan.Common.Helpers;
using BrameVan.Common.Logging;
using BrameVan.Common.Module;
using BrameVan.Hardware.Detector.Module;
using BrameVan.Hardware.Detector.Services;
using BrameVan.Hardware.PLC;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.Plc.Services;
using BrameVan.Hardware.RaySource.Module;
using BrameVan.Hardware.RaySource.Services;
using BrameVan.Services;
using BrameVan.Services.AppState;
using BrameVan.Services.Cnc;
using BrameVan.Services.InspectionResults;
using BrameVan.Services.MainViewport;
using BrameVan.Services.Matrix;
using BrameVan.Services.Measurement;
using BrameVan.Services.Storage;
using BrameVan.ViewModels;
using BrameVan.ViewModels.Cnc;
using BrameVan.Views;
using XP.Camera;
using XP.Hardware.MotionControl.Abstractions;
using XP.Hardware.MotionControl.Services;

namespace BrameVan
{
    /// <summary>
    /// 程序的启动器：配置日志，登记两种日志接口、模块、程序的服务与视图模型，显示主窗口，
    /// 然后启动其他部分不会自行启动的硬件与服务
    /// The program's start: configures logging once, registers both loggers, the modules and the
    /// program's services and view models, shows the main window, and then starts what nothing else
    /// starts (PLC, ray source, detector, frame pipeline, measurement table, camera).
    /// </summary>
    public class AppBootstrapper : PrismBootstrapperBase
    {
        /// <summary>
        /// Instance is set at construction, so it exists before Run and refers to the most recently
        /// created bootstrapper.
        /// </summary>
        public AppBootstrapper() => Instance = this;

        /// <summary>正在运行的启动器（供不由容器创建的视图取用）| The running bootstrapper, for views the container does not build</summary>
        public static AppBootstrapper? Instance { get; private set; }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 一个 Serilog 记录器，两种日志接口都写入它 | One Serilog logger; both logger interfaces write to it
            SerilogInitializer.Initialize(ConfigLoader.LoadSerilogConfig());
            // Wraps the global Log.Logger at registration time, so the order matters: read after
            // Initialize, it is the configured logger rather than Serilog's default silent one.
            containerRegistry.RegisterInstance<ILoggerService>(new LoggerService(Log.Logger));

            containerRegistry.RegisterSingleton<IXpDataPathService, XpDataPathService>();
            containerRegistry.RegisterSingleton<IMainViewportService, MainViewportService>();
            containerRegistry.RegisterSingleton<IAppStateService, AppStateService>();
            containerRegistry.RegisterSingleton<IDetectorFramePipelineService, DetectorFramePipelineService>();
            containerRegistry.RegisterSingleton<IMatrixService, MatrixService>();
            containerRegistry.RegisterSingleton<IMeasurementDataService, MeasurementDataService>();
            containerRegistry.RegisterSingleton<ICncProgramService, CncProgramService>();
            containerRegistry.RegisterSingleton<ICncExecutionService, CncExecutionService>();
            containerRegistry.RegisterSingleton<IInspectionResultStore, InspectionResultStore>();
            containerRegistry.RegisterSingleton<IImageProcessingService, ImageProcessingService>();
            containerRegistry.RegisterSingleton<IPipelineExecutionService, PipelineExecutionService>();
            containerRegistry.RegisterSingleton<IPipelinePersistenceService, PipelinePersistenceService>();

            // 运动模块与相机（替身）| Motion module and camera (stand-ins)
            containerRegistry.RegisterSingleton<SimulatedMotionSystem>();
            containerRegistry.Register<IMotionSystem, SimulatedMotionSystem>();
            containerRegistry.RegisterSingleton<IMotionControlService, SimulatedMotionControlService>();
            containerRegistry.RegisterSingleton<ICameraController, SimulatedCameraController>();

            // 视图会再次解析这些视图模型，须为同一实例 | Views resolve these again and expect the same instance
            containerRegistry.RegisterSingleton<MainViewModel>();
            containerRegistry.RegisterSingleton<ViewportPanelViewModel>();
            containerRegistry.RegisterSingleton<NavigationPropertyPanelViewModel>();
            containerRegistry.RegisterSingleton<CncEditorViewModel>();
            containerRegistry.RegisterSingleton<PipelineEditorViewModel>();
        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            moduleCatalog.AddModule<CommonModule>();
            moduleCatalog.AddModule<DetectorModule>();
            moduleCatalog.AddModule<PLCModule>();
            moduleCatalog.AddModule<RaySourceModule>();
        }

        /// <summary>
        /// The main window is resolved from the container so that its constructor dependencies are
        /// injected.
        /// </summary>
        protected override DependencyObject CreateShell() => Container.Resolve<MainWindow>();

        /// <summary>启动各部分 | Starts each part</summary>
        protected override async void OnInitialized()
        {
            var logger = Container.Resolve<ILoggerService>().ForModule<AppBootstrapper>();
            try
            {
                // 状态与帧流水线先订阅，再启动硬件 | State and frame pipeline subscribe before the hardware starts
                Container.Resolve<IAppStateService>();
                Container.Resolve<IDetectorFramePipelineService>();
                // Awaited before any hardware starts, so the measurement data is ready first.
                await Container.Resolve<IMeasurementDataService>().InitializeAsync();

                // A missing appsettings.json is not an error; the loader then receives a
                // configuration with no PlcConfig section.
                var plcSettings = new ConfigurationBuilder()
                    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                    .Build();
                // The loaded PlcConfig is registered during start-up, so objects resolved later,
                // such as the PLC address editor's view model, can take it as a dependency.
                var plcConfig = Container.Resolve<BrameVan.Hardware.PLC.Helpers.ConfigLoader>().LoadFromConfiguration(plcSettings, "PlcConfig");
                ((IContainerRegistry)Container).RegisterInstance(plcConfig);
                // The PLC and ray source tasks are started but not awaited here, so they connect
                // while the detector initialises; both are awaited together further down.
                var plcStart = Container.Resolve<PlcService>().InitializeAsync(plcConfig);

                var raySourceStart = Container.Resolve<IRaySourceService>().InitializeAsync("Comet225");

                var detector = Container.Resolve<IDetectorService>();
                var detectorResult = await detector.InitializeAsync();
                // Acquisition starts only after a successful initialisation; a failure is logged
                // as a warning and start-up carries on.
                if (detectorResult.IsSuccess) await detector.StartAcquisitionAsync();
                else logger.Warn("探测器初始化失败 | Detector initialisation failed: {Message}", detectorResult.ErrorMessage);

                var camera = Container.Resolve<ICameraController>();
                camera.Open();
                // Called only after Open, so the panel is told about a camera that is already
                // open.
                Container.Resolve<NavigationPropertyPanelViewModel>().OnCameraReady();

                // Exceptions from PLC or ray source start-up surface at this await and reach the
                // catch below.
                await Task.WhenAll(plcStart, raySourceStart);
                logger.Info("启动完成 | Start-up complete");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "启动失败 | Start-up failed");
                // Because OnInitialized is async void, failures are logged and shown here rather
                // than returned to Prism, and the application keeps running.
                MessageBox.Show($"启动失败 | Start-up failed: {ex.Message}", "BrameVan", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>停止采集并关闭硬件 | Stops acquisition and shuts the hardware down</summary>
        public void Shutdown()
        {
            (Container.Resolve<IDetectorFramePipelineService>() as IDisposable)?.Dispose();
            (Container.Resolve<IDetectorService>() as IDisposable)?.Dispose();
            // Each service is resolved here, so a singleton never created during start-up is
            // constructed now only to be disposed.
            Container.Resolve<IRaySourceService>().Dispose();
            Container.Resolve<PlcService>().Dispose();
            Container.Resolve<NavigationPropertyPanelViewModel>().Dispose();
        }
    }
}
