/*
 * Reads prefixed AppSettings keys and copies them onto newly created SerilogConfig and
 * SqliteConfig objects. Each key replaces the object's default only when it is present and usable:
 * string keys must be non-empty, and bool, int and long keys must pass TryParse. Missing or
 * malformed values therefore leave the defaults in place without any error. Each call reads
 * ConfigurationManager again and returns a new instance, and no state is shared between the two
 * loaders.
 */
using System.Configuration;
using BrameVan.Common.Configs;

namespace BrameVan.Common.Helpers
{
    /// <summary>
    /// 配置加载器 — 从 App.config 读取配置并绑定到强类型配置类
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// 从 App.config 的 Serilog: 前缀 AppSettings 键读取配置并绑定到 SerilogConfig
        /// </summary>
        public static SerilogConfig LoadSerilogConfig()
        {
            // Begins with SerilogConfig's own defaults; every block below only overwrites a field.
            var config = new SerilogConfig();

            var logPath = ConfigurationManager.AppSettings["Serilog:LogPath"];
            // An absent key gives null and an empty value gives "", and both keep the default
            // path.
            if (!string.IsNullOrEmpty(logPath))
            {
                config.LogPath = logPath;
            }

            var minimumLevel = ConfigurationManager.AppSettings["Serilog:MinimumLevel"];
            if (!string.IsNullOrEmpty(minimumLevel))
            {
                config.MinimumLevel = minimumLevel;
            }

            var enableConsole = ConfigurationManager.AppSettings["Serilog:EnableConsole"];
            // TryParse on null or on text such as "yes" or "1" returns false, so the default
            // stays; only true/false words are taken.
            if (bool.TryParse(enableConsole, out var consoleValue))
            {
                config.EnableConsole = consoleValue;
            }

            var rollingInterval = ConfigurationManager.AppSettings["Serilog:RollingInterval"];
            if (!string.IsNullOrEmpty(rollingInterval))
            {
                config.RollingInterval = rollingInterval;
            }

            var fileSizeLimit = ConfigurationManager.AppSettings["Serilog:FileSizeLimitMB"];
            // Megabytes, which SerilogInitializer multiplies by 1024*1024, e.g. "10" becomes
            // 10485760 bytes.
            if (long.TryParse(fileSizeLimit, out var sizeValue))
            {
                config.FileSizeLimitMB = sizeValue;
            }

            var retainedFileCount = ConfigurationManager.AppSettings["Serilog:RetainedFileCountLimit"];
            // Decimals such as "7.5" and numbers beyond int range fail to parse and keep the
            // default.
            if (int.TryParse(retainedFileCount, out var retainedValue))
            {
                config.RetainedFileCountLimit = retainedValue;
            }

            return config;
        }

        /// <summary>
        /// 从 App.config 的 Sqlite: 前缀 AppSettings 键读取配置并绑定到 SqliteConfig
        /// </summary>
        public static SqliteConfig LoadSqliteConfig()
        {
            // Follows the same override-only-when-valid pattern as LoadSerilogConfig.
            var config = new SqliteConfig();

            var dbFilePath = ConfigurationManager.AppSettings["Sqlite:DbFilePath"];
            if (!string.IsNullOrEmpty(dbFilePath))
            {
                config.DbFilePath = dbFilePath;
            }

            var connectionTimeout = ConfigurationManager.AppSettings["Sqlite:ConnectionTimeout"];
            // Non-numeric or out-of-range text keeps the default timeout.
            if (int.TryParse(connectionTimeout, out var timeoutValue))
            {
                config.ConnectionTimeout = timeoutValue;
            }

            var createIfNotExists = ConfigurationManager.AppSettings["Sqlite:CreateIfNotExists"];
            if (bool.TryParse(createIfNotExists, out var createValue))
            {
                config.CreateIfNotExists = createValue;
            }

            var enableWalMode = ConfigurationManager.AppSettings["Sqlite:EnableWalMode"];
            if (bool.TryParse(enableWalMode, out var walValue))
            {
                config.EnableWalMode = walValue;
            }

            var enableSqlLogging = ConfigurationManager.AppSettings["Sqlite:EnableSqlLogging"];
            if (bool.TryParse(enableSqlLogging, out var sqlLogValue))
            {
                config.EnableSqlLogging = sqlLogValue;
            }

            // Any key that was not set leaves its SqliteConfig default in the returned object.
            return config;
        }
    }
}
