/*
 * A view model holding a single bindable Message, which the constructor sets to fixed placeholder
 * text. It reads no configuration and exposes no commands.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Text.Json;
using System.Windows;
using BrameVan.Hardware.RaySource.Config;

namespace BrameVan.Hardware.RaySource.ViewModels
{
    public class RaySourceConfigViewModel : BindableBase
    {
        private string _message;

        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }

        public RaySourceConfigViewModel()
        {
            Message = "RaySourceConfigView from your Prism Module";
        }
    }
}
