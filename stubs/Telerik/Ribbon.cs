// Stand-in for the Telerik WPF ribbon classes MainWindow uses (Telerik is not served here), as
// plain WPF controls: the ribbon is a tab control, a tab holds groups side by side, a group is a
// captioned row of items, and a ribbon button is a button.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadRibbonView : TabControl
    {
    }

    [ContentProperty(nameof(Items))]
    public class RadRibbonTab : TabItem
    {
        private readonly StackPanel _groups = new() { Orientation = Orientation.Horizontal };

        public RadRibbonTab()
        {
            Content = _groups;
        }

        /// <summary>The tab's groups (the XAML content of the tab).</summary>
        public UIElementCollection Items => _groups.Children;
    }

    [ContentProperty(nameof(Items))]
    public class RadRibbonGroup : GroupBox
    {
        private readonly WrapPanel _items = new() { MaxWidth = 520 };

        public RadRibbonGroup()
        {
            Margin = new Thickness(4, 2, 4, 2);
            Content = _items;
        }

        /// <summary>The group's buttons and controls (the XAML content of the group).</summary>
        public UIElementCollection Items => _items.Children;
    }

    public class RadRibbonButton : Button
    {
        public RadRibbonButton()
        {
            Margin = new Thickness(2);
            Padding = new Thickness(6, 2, 6, 2);
        }
    }
}
