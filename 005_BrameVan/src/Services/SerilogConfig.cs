/*
 * Builds the process-wide Serilog logger from App.config appSettings, using a built-in default for
 * each key that is missing or unreadable. Configure must run before anything logs through
 * Log.Logger, and CloseAndFlush at exit writes a closing banner and flushes buffered events. Log
 * files roll at the configured interval and also when a file reaches the size limit, keeping at
 * most the configured number of files. The global minimum level is the only level filter, since
 * every sink accepts Verbose.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Configuration;
using System.IO;

namespace BrameVan.Services
{
    /// <summary>
    /// Serilog 配置类
    /// </summary>
    public static class SerilogConfig
    {
        /// <summary>
        /// 配置 Serilog
        /// </summary>
        public static void Configure()
        {
            // 从配置文件读取日志路径
            string logPath = GetConfigValue("Serilog:LogPath", 
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));

            // 从配置文件读取日志级别
            LogEventLevel minimumLevel = GetLogLevel(
                GetConfigValue("Serilog:MinimumLevel", "Information"));

            // 从配置文件读取是否启用控制台输出
            bool enableConsole = GetConfigValue("Serilog:EnableConsole", "true").ToLower() == "true";

            // 从配置文件读取日志轮转间隔
            RollingInterval rollingInterval = GetRollingInterval(
                GetConfigValue("Serilog:RollingInterval", "Day"));

            // 从配置文件读取单个日志文件大小限制（MB）
            int fileSizeLimitMB = int.Parse(GetConfigValue("Serilog:FileSizeLimitMB", "100"));

            // 从配置文件读取保留的日志文件数量
            int retainedFileCountLimit = int.Parse(GetConfigValue("Serilog:RetainedFileCountLimit", "30"));

            // 确保日志目录存在
            if (!Directory.Exists(logPath))
            {
                // Creates any missing parent folders as well. If the path cannot be created this
                // throws before the logger is built, leaving Log.Logger unchanged.
                Directory.CreateDirectory(logPath);
            }

            // 配置日志输出
            var loggerConfiguration = new LoggerConfiguration()
                // 设置最小日志级别
                .MinimumLevel.Is(minimumLevel)
                
                // 添加日志丰富属性
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", "BrameVan")
                .Enrich.WithProperty("MachineName", Environment.MachineName)
                
                // 配置文件输出（按配置的间隔滚动）
                .WriteTo.File(
                    path: Path.Combine(logPath, "bramevan-.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: rollingInterval,
                    fileSizeLimitBytes: fileSizeLimitMB * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    retainedFileCountLimit: retainedFileCountLimit);

            // 按配置额外输出到控制台
            if (enableConsole)
            {
                // The console sink is added only when EnableConsole equals "true" ignoring case,
                // so a value such as "yes" or "1" turns it off.
                loggerConfiguration.WriteTo.Console(
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            // 同时输出到 Visual Studio 输出窗口（调试时非常有用）
            loggerConfiguration.WriteTo.Debug(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

            // 创建并设置全局 Logger
            Log.Logger = loggerConfiguration.CreateLogger();

            // These banner lines are Information events, so a MinimumLevel of Warning, Error or
            // Fatal drops them too.
            Log.Information("========================================");
            Log.Information("BrameVan 应用程序启动");
            Log.Information("日志路径: {LogPath}", logPath);
            Log.Information("日志级别: {MinimumLevel}", minimumLevel);
            Log.Information("========================================");
        }

        /// <summary>
        /// 关闭并刷新日志
        /// </summary>
        public static void CloseAndFlush()
        {
            // The exit banner has to be written before Log.CloseAndFlush, which disposes the sinks
            // and leaves Log.Logger as a logger that discards everything.
            Log.Information("========================================");
            Log.Information("BrameVan 应用程序退出");
            Log.Information("========================================");
            Log.CloseAndFlush();
        }

        /// <summary>
        /// 从 App.config 读取配置值
        /// </summary>
        private static string GetConfigValue(string key, string defaultValue)
        {
            // A missing key yields null and so the default, while a key that is present is
            // returned as written, even if empty. Any exception from reading the configuration,
            // such as a malformed config file, is swallowed and also yields the default.
            try
            {
                var value = ConfigurationManager.AppSettings[key];
                return value ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 转换日志级别字符串为 LogEventLevel
        /// </summary>
        private static LogEventLevel GetLogLevel(string level)
        {
            // Matching ignores case but needs the full name: "WARNING" maps to Warning, but "warn"
            // or a typo falls back to Information.
            return level.ToLower() switch
            {
                "verbose" => LogEventLevel.Verbose,
                "debug" => LogEventLevel.Debug,
                "information" => LogEventLevel.Information,
                "warning" => LogEventLevel.Warning,
                "error" => LogEventLevel.Error,
                "fatal" => LogEventLevel.Fatal,
                _ => LogEventLevel.Information
            };
        }

        /// <summary>
        /// 转换滚动间隔字符串为 RollingInterval
        /// </summary>
        private static RollingInterval GetRollingInterval(string interval)
        {
            // Same fallback rule as GetLogLevel: "Hour" maps to Hour, while an unknown value such
            // as "daily" becomes Day.
            return interval.ToLower() switch
            {
                "infinite" => RollingInterval.Infinite,
                "year" => RollingInterval.Year,
                "month" => RollingInterval.Month,
                "day" => RollingInterval.Day,
                "hour" => RollingInterval.Hour,
                "minute" => RollingInterval.Minute,
                _ => RollingInterval.Day
            };
        }
    }
}
