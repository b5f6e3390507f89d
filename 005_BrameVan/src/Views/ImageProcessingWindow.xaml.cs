/*
 * WPF window that loads its XAML, then takes its view model from the Prism container.
 */
using System.Windows;
using Prism.Ioc;
using BrameVan.ViewModels;

namespace BrameVan.Views;

public partial class ImageProcessingWindow : Window
{
    public ImageProcessingWindow()
    {
        InitializeComponent();
        // When no container has been set, the null-conditional leaves DataContext null instead of
        // throwing.
        DataContext = ContainerLocator.Current?.Resolve<ImageProcessingViewModel>();
    }
}
