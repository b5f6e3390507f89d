/*
 * WPF user control code-behind whose constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace BrameVan.Views;

/// <summary>
/// MotionControlPanelView 运动控制面板视图
/// </summary>
public partial class MotionControlPanelView : UserControl
{
    public MotionControlPanelView()
    {
        InitializeComponent();
    }
}
