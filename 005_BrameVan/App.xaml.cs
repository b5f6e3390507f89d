using System.Windows;
using Serilog;

namespace BrameVan
{
    /// <summary>
    /// 程序入口：由 AppBootstrapper 建立容器、模块与主窗口，并启动硬件
    /// The program's entry: AppBootstrapper builds the container, the modules and the main window, and starts the hardware
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new AppBootstrapper().Run();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AppBootstrapper.Instance?.Shutdown();
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
