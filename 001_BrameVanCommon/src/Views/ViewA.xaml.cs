using System.Windows.Controls;

namespace BrameVan.Common.Views
{
    /// <summary>
    /// Interaction logic for ViewA.xaml
    /// </summary>
    public partial class ViewA : UserControl
    {
        public ViewA()
        {
            // This loads the XAML markup and must run before any named elements are used.
            InitializeComponent();
        }
    }
}
