/*
 * Window bound to a view model supplied by the caller. The OK button sets DialogResult to true,
 * which closes a window opened with ShowDialog.
 */
using System.Windows;
using BrameVan.Common.Localization.ViewModels;

namespace BrameVan.Common.Localization.Views
{
    /// <summary>
    /// 语言切换窗口 | Language switcher window
    /// </summary>
    public partial class LanguageSwitcherWindow : Window
    {
        public LanguageSwitcherWindow(LanguageSwitcherViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
