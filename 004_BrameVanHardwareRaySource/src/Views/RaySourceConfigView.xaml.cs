/*
 * Code-behind for the configuration view. The constructor only builds the XAML-defined content
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace BrameVan.Hardware.RaySource.Views
{
    /// <summary>
    /// RaySourceConfigView.xaml 的交互逻辑
    /// </summary>
    public partial class RaySourceConfigView : UserControl
    {
        public RaySourceConfigView()
        {
            InitializeComponent();
        }
    }
}
