// Stand-in for Prism's ViewModelLocator (Prism is not served here): a view with AutoWireViewModel
// set gets as DataContext the view model of its name (namespace ".Views" → ".ViewModels", name +
// "ViewModel", or + "Model" when it already ends in "View"), resolved from the program's container.
using System.Windows;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, OnAutoWireChanged));

        public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);
        public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

        private static void OnAutoWireChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not true || d is not FrameworkElement view || ContainerLocator.Current is not { } container) return;
            var viewType = view.GetType();
            var name = viewType.FullName!.Replace(".Views.", ".ViewModels.");
            name += name.EndsWith("View") ? "Model" : "ViewModel";
            var viewModelType = viewType.Assembly.GetType(name);
            if (viewModelType != null) view.DataContext = container.Resolve(viewModelType);
        }
    }
}
