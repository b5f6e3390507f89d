/*
 * Window code-behind that builds its markup layout and binds it to a caller-supplied view model.
 */
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            // Child controls inherit this context unless they set their own.
            this.DataContext = viewModel;
        }
    }
}
