/*
 * Shows the library versions window, its XAML bound to a LibraryVersionsViewModel that the
 * constructor creates directly rather than through the container.
 */
using System.Windows;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    /// <summary>
    /// 库版本窗口：显示 LibraryVersionsViewModel 收集的程序集版本
    /// </summary>
    public partial class LibraryVersionsWindow : Window
    {
        public LibraryVersionsWindow()
        {
            InitializeComponent();
            DataContext = new LibraryVersionsViewModel();
        }
    }
}
