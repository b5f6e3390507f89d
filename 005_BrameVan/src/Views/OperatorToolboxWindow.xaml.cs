using System.Windows;
using System.Windows.Input;
using Prism.Ioc;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class OperatorToolboxWindow : Window
    {
        public OperatorToolboxWindow()
        {
            InitializeComponent();
            DataContext = ContainerLocator.Current?.Resolve<OperatorToolboxViewModel>();
        }

        /// <summary>
        /// Dragging an operator hands its key to the pipeline editor, which adds it as a new step.
        /// </summary>
        private void Operator_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed
                && (e.OriginalSource as FrameworkElement)?.DataContext is OperatorDescriptor descriptor)
            {
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("PipelineOperatorKey", descriptor.Key), DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Custom title bar drag handling — allows moving the window.
        /// </summary>
        public void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts DragMove, which blocks until the button is released;
            // later clicks of a double-click are ignored.
            if (e.ClickCount == 1)
                DragMove();
        }

        /// <summary>
        /// Close button — closes the window.
        /// </summary>
        public void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
