// Stand-in for Prism.Modularity (IModule, ModuleAttribute); Prism is not served here.
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleAttribute : Attribute
    {
        public string ModuleName { get; set; } = string.Empty;
    }
}
