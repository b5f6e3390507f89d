/*
 * WPF user control code-behind whose constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace BrameVan.Views;

/// <summary>
/// RaySourcePanelView - 射线源控制面板视图
/// </summary>
public partial class RaySourcePanelView : UserControl
{
    public RaySourcePanelView()
    {
        InitializeComponent();
    }
}
