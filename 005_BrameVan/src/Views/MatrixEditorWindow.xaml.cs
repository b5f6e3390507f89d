/*
 * Shows the matrix editor window, its view model resolved from the Prism container; when
 * ContainerLocator.Current is null, DataContext is set to null.
 */
using System.Windows;
using Prism.Ioc;
using BrameVan.ViewModels.Cnc;

namespace BrameVan.Views
{
    /// <summary>
    /// 矩阵编辑窗口：承载 MatrixPageView 与 MatrixEditorViewModel
    /// </summary>
    public partial class MatrixEditorWindow : Window
    {
        public MatrixEditorWindow()
        {
            InitializeComponent();
            DataContext = ContainerLocator.Current?.Resolve<MatrixEditorViewModel>();
        }
    }
}
