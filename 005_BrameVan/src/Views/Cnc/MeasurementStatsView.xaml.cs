/*
 * Code-behind whose constructor only loads the control's XAML-defined content and adds no behavior
 * of its own.
 */
using System.Windows.Controls;

namespace BrameVan.Views.Cnc
{
    /// <summary>
    /// MeasurementStatsView.xaml 的交互逻辑
    /// </summary>
    public partial class MeasurementStatsView : UserControl
    {
        public MeasurementStatsView()
        {
            InitializeComponent();
        }
    }
}
