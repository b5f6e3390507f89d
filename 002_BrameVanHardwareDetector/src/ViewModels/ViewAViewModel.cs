/*
 * Exposes a bindable Message string, set once in the constructor, which raises change notification
 * through SetProperty.
 */
using Prism.Mvvm;

namespace BrameVan.Hardware.Detector.ViewModels
{
    public class ViewAViewModel : BindableBase
    {
        private string _message;
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public ViewAViewModel()
        {
            Message = "View A from your Prism Module";
        }
    }
}
