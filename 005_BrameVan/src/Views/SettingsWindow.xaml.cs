/*
 * Shows the system settings window, bound to whichever view model object the caller supplies.
 */
using System.Windows;

namespace BrameVan.Views
{
    /// <summary>
    /// System settings window.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(object viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
