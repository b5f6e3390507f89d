/*
 * Takes the detector service and the container from the global ContainerLocator, so the window can
 * be created with new, but only after the container exists.
 */
using System.Windows;
using Prism.Ioc;
using BrameVan.Hardware.Detector.Services;
using BrameVan.Hardware.Detector.ViewModels;

namespace BrameVan.Hardware.Detector.Views
{
    /// <summary>
    /// 探测器配置窗口（MainViewModel 以 new 创建，依赖取自程序容器）
    /// </summary>
    public partial class DetectorConfigWindow : Window
    {
        public DetectorConfigWindow()
        {
            InitializeComponent();
            var container = ContainerLocator.Current!;
            DataContext = new DetectorConfigViewModel(container.Resolve<IDetectorService>(), container);
        }
    }
}
