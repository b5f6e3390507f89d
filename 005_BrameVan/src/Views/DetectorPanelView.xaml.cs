/*
 * WPF user control code-behind; the constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace BrameVan.Views;

/// <summary>
/// DetectorPanelView - 探测器面板视图
/// </summary>
public partial class DetectorPanelView : UserControl
{
    public DetectorPanelView()
    {
        InitializeComponent();
    }
}
