using System;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using BrameVan.Services;
using BrameVan.ViewModels;

namespace BrameVan.Views
{
    public partial class ImageProcessingPanelView : UserControl
    {
        private IImageProcessingService? _imageProcessingService;

        public ImageProcessingPanelView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var tempContainer = ContainerLocator.Current;
            // Without a container no service is stored, so later selection changes do nothing.
            if (tempContainer == null) return;

            // A DataContext already supplied by a parent or binding is kept; the view model is
            // resolved only when none is set.
            if (DataContext == null)
                DataContext = tempContainer.Resolve<ImageProcessingViewModel>();

            _imageProcessingService = tempContainer.Resolve<IImageProcessingService>();
        }

        /// <summary>
        /// Handles <see cref="ComboBox.SelectionChanged"/>.
        /// Gets a processor for the selected item from the image processing service
        /// and calls ProcessorParameterControl.LoadProcessor with it.
        /// </summary>
        private void OnProcessorComboChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive before OnLoaded has resolved the service, or that have
            // no ProcessorItem selected, are ignored and leave the editor as it was.
            if (sender is ComboBox combo
                && combo.SelectedItem is ProcessorItem item
                && _imageProcessingService != null)
            {
                try
                {
                    // An ArgumentException from the lookup or from loading clears the editor; any
                    // other exception propagates.
                    var processor = _imageProcessingService.GetProcessor(item.Key);
                    parameterControl.LoadProcessor(processor);
                }
                catch (ArgumentException)
                {
                    // No processor available for this key — clear parameters
                    parameterControl.Clear();
                }
            }
        }

        /// <summary>
        /// Handles <see cref="ProcessorParameterControl.ParameterChanged"/>.
        /// </summary>
        private void OnParameterChanged(object sender, EventArgs e)
        {
            // The edited processor's values become the view model's parameters, which Apply uses.
            if (DataContext is ImageProcessingViewModel vm && vm.SelectedProcessor != null && _imageProcessingService != null)
            {
                var processor = _imageProcessingService.GetProcessor(vm.SelectedProcessor);
                foreach (var parameter in vm.CurrentParameters)
                    parameter.Value = processor.GetParameter(parameter.Name);
            }
        }
    }
}
