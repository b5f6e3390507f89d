/*
 * WPF user control code-behind; the constructor only loads its XAML-defined layout and bindings.
 */
using System.Windows.Controls;

namespace BrameVan.Views;

/// <summary>
/// NavigationPanelView 纵向导航面板视图
/// </summary>
public partial class NavigationPanelView : UserControl
{
    public NavigationPanelView()
    {
        InitializeComponent();
    }
}
