/*
 * Holds a bindable Message string set to a fixed greeting on construction; SetProperty raises the
 * change notification.
 */
using Prism.Mvvm;

namespace BrameVan.Common.ViewModels
{
    public class ViewAViewModel : BindableBase
    {
        private string _message;

        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }

        public ViewAViewModel()
        {
            Message = "View A from your Prism Module";
        }
    }
}
