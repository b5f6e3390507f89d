using System.Windows.Controls;

namespace BrameVan.Hardware.PLC.Views
{
    /// <summary>
    /// Interaction logic for ViewA.xaml
    /// </summary>
    public partial class ViewA : UserControl
    {
        public ViewA()
        {
            // InitializeComponent loads the XAML, and it must run before any named element is
            // used.
            InitializeComponent();
        }
    }
}
