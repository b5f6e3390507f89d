using System.Windows.Controls;

namespace BrameVan.Views.Cnc
{
    /// <summary>
    /// Interaction logic for MatrixPageView.xaml
    /// </summary>
    public partial class MatrixPageView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; this view has no code-behind logic.
        /// </summary>
        public MatrixPageView()
        {
            InitializeComponent();
        }
    }
}
