// Stand-in for Prism's module catalog (Prism is not served here): the modules a bootstrapper loads,
// in the order they were added.
namespace Prism.Modularity
{
    public interface IModuleCatalog
    {
        IReadOnlyList<Type> Modules { get; }
        IModuleCatalog AddModule(Type moduleType);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new();

        public IReadOnlyList<Type> Modules => _modules;

        public IModuleCatalog AddModule(Type moduleType)
        {
            if (!typeof(IModule).IsAssignableFrom(moduleType)) throw new ArgumentException($"{moduleType} is not a module.", nameof(moduleType));
            _modules.Add(moduleType);
            return this;
        }
    }

    public static class ModuleCatalogExtensions
    {
        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog) where T : IModule => catalog.AddModule(typeof(T));
    }
}
