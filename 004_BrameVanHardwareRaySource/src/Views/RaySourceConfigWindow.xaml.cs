/*
 * Creates its own RaySourceConfigViewModel with the parameterless constructor and sets it as the
 * data context, so no container is involved.
 */
using System.Windows;
using BrameVan.Hardware.RaySource.ViewModels;

namespace BrameVan.Hardware.RaySource.Views
{
    /// <summary>
    /// 射线源配置窗口：承载 RaySourceConfigView 及其视图模型（MainViewModel 直接创建）
    /// </summary>
    public partial class RaySourceConfigWindow : Window
    {
        public RaySourceConfigWindow()
        {
            InitializeComponent();
            DataContext = new RaySourceConfigViewModel();
        }
    }
}
