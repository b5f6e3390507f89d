/*
 * WPF user control code-behind whose constructor only loads its markup-defined layout.
 */
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class ImagePanelView : System.Windows.Controls.UserControl
    {
        public ImagePanelView()
        {
            InitializeComponent();
        }
    }
}
