/*
 * Builds the pipeline editor window and takes its data context from the Prism container; if
 * resolution throws, the exception goes to debug output and the window still opens.
 */
using System;
using System.Windows;
using Prism.Ioc;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class PipelineEditorWindow : Window
    {
        public PipelineEditorWindow()
        {
            InitializeComponent();

            try
            {
                // When no container is set, the null-conditional call yields null, so DataContext
                // stays null without an exception.
                DataContext = ContainerLocator.Current?.Resolve<PipelineEditorViewModel>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }
}
