/*
 * Window showing the PLC address editor; its view model, passed to the constructor, becomes the
 * data context.
 */
using System.Windows;
using BrameVan.Hardware.PLC.ViewModels;

namespace BrameVan.Hardware.PLC.Views
{
    /// <summary>
    /// PLC 地址配置窗口（由 MainViewModel 从容器解析）
    /// </summary>
    public partial class PlcAddrConfigEditorWindow : Window
    {
        public PlcAddrConfigEditorWindow(PlcAddrConfigEditorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
