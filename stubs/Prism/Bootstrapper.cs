// Stand-in for Prism.Unity's bootstrapper (Prism is not served here). Run() makes the Unity
// container and the container locator, registers the event aggregator and the program's types,
// lets each catalogued module register its types, creates and shows the shell, initialises the
// modules, and then calls OnInitialized.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace Prism
{
    public abstract class PrismBootstrapperBase
    {
        public IContainerProvider Container { get; private set; } = null!;

        public void Run()
        {
            var container = new UnityContainerExtension();
            ContainerLocator.SetContainerExtension(container);
            Container = container;
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            RegisterTypes(container);

            var catalog = new ModuleCatalog();
            container.RegisterInstance<IModuleCatalog>(catalog);
            ConfigureModuleCatalog(catalog);
            var modules = catalog.Modules.Select(type => (IModule)Activator.CreateInstance(type)!).ToList();
            foreach (var module in modules) module.RegisterTypes(container);

            var shell = CreateShell();
            if (shell is Window window)
            {
                if (Application.Current != null) Application.Current.MainWindow = window;
                window.Show();
            }
            foreach (var module in modules) module.OnInitialized(container);
            OnInitialized();
        }

        protected abstract DependencyObject CreateShell();
        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);
        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog) { }
        protected virtual void OnInitialized() { }
    }
}
