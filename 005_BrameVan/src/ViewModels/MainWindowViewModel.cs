/*
 * Holds the main window's Title; its setter raises change notification through Prism's
 * SetProperty.
 */
using Prism.Mvvm;

namespace BrameVan.ViewModels
{
    public class MainWindowViewModel : BindableBase
    {
        private string _title = "Prism Application";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
    }
}
