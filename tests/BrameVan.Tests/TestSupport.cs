using BrameVan.Common.Configs;
using BrameVan.Common.Module;
using Prism.Events;
using Prism.Ioc;

namespace BrameVan.Tests
{
    /// <summary>Builds the container the way the program's start does: modules register, then parts resolve.</summary>
    internal static class TestSupport
    {
        /// <summary>Waits until the condition holds (events from timers and background threads).</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
            return condition();
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "bramevan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The common module's registrations, with the database pointed at a fresh temp file.</summary>
        public static UnityContainerExtension CommonContainer(out string dbPath)
        {
            var container = new UnityContainerExtension();
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            new CommonModule().RegisterTypes(container);
            dbPath = Path.Combine(TempDir(), "test.db");
            container.RegisterInstance(new SqliteConfig { DbFilePath = dbPath });
            container.RegisterInstance<BrameVan.Services.ILoggerService>(new BrameVan.Services.LoggerService());
            return container;
        }
    }
}
