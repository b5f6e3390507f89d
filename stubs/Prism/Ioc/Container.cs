// Stand-in for Prism.Ioc over the real Unity container (Prism is not served here; Unity is).
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry Register<T>();
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterSingleton<T>();
        IContainerRegistry RegisterInstance<T>(T instance);
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }

    /// <summary>Prism's registry and provider over one Unity container, which also resolves itself as IUnityContainer.</summary>
    public class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension() : this(new UnityContainer()) { }

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
            container.RegisterInstance<IContainerExtension>(this);
            container.RegisterInstance<IContainerProvider>(this);
            container.RegisterInstance<IContainerRegistry>(this);
        }

        public IUnityContainer Instance { get; }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom { Instance.RegisterType<TFrom, TTo>(); return this; }
        public IContainerRegistry Register<T>() { Instance.RegisterType<T>(); return this; }
        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom { Instance.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager()); return this; }
        public IContainerRegistry RegisterSingleton<T>() { Instance.RegisterType<T>(new ContainerControlledLifetimeManager()); return this; }
        public IContainerRegistry RegisterInstance<T>(T instance) { Instance.RegisterInstance(instance); return this; }

        public T Resolve<T>() => Instance.Resolve<T>();
        public object Resolve(Type type) => Instance.Resolve(type);
    }

    /// <summary>The container the program made at its start, for code that is not built by the container.</summary>
    public static class ContainerLocator
    {
        public static IContainerProvider? Current { get; private set; }

        public static void SetContainerExtension(IContainerExtension container) => Current = container;
    }
}
