/*
 * Code-behind for a user control; the constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace BrameVan.Hardware.Detector.Views
{
    /// <summary>
    /// ViewA.xaml 的交互逻辑
    /// </summary>
    public partial class ViewA : UserControl
    {
        public ViewA()
        {
            InitializeComponent();
        }
    }
}
