/*
 * Builds the global Serilog logger from a SerilogConfig. It first ensures the log folder exists
 * and maps the level and rolling-interval names to enums, falling back when a name does not parse.
 * It then attaches the real-time sink, a rolling file and, if enabled, the console. It must run
 * before SerilogLoggerService's default constructor, which captures Log.Logger when it is created.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;
using BrameVan.Common.Configs;

namespace BrameVan.Common.Logging
{
    /// <summary>
    /// Serilog 初始化器 — 应用启动时调用一次
    /// </summary>
    public static class SerilogInitializer
    {
        /// <summary>
        /// 初始化 Serilog 全局 Logger
        /// </summary>
        /// <param name="config">Serilog 配置对象</param>
        public static void Initialize(SerilogConfig config)
        {
            if (config == null){ throw new ArgumentNullException(nameof(config)); }

            // 确保日志目录存在
            if (!Directory.Exists(config.LogPath))
            {
                Directory.CreateDirectory(config.LogPath);
            }

            // 解析最低日志级别（Info/Warn 为 Information/Warning 的简写），无效值回退到 Information
            var levelName = config.MinimumLevel?.ToLowerInvariant() switch { "info" => "Information", "warn" => "Warning", var other => other };
            // Example: "WARN" is lowered to "warn", mapped to "Warning" and parsed; "verbose"
            // passes through unchanged and parses case-insensitively; a null MinimumLevel leaves
            // levelName null, so parsing fails and Information is used.
            if (!Enum.TryParse<LogEventLevel>(levelName, true, out var minimumLevel))
            {
                minimumLevel = LogEventLevel.Information;
            }

            // 解析滚动间隔，无效值回退到 Day
            if (!Enum.TryParse<RollingInterval>(config.RollingInterval, true, out var rollingInterval))
            {
                // E.g. "Hour" parses, while "daily" is not an enum name and falls back to Day.
                rollingInterval = RollingInterval.Day;
            }

            // The minimum level applies to every sink. Serilog inserts the period stamp before the
            // ".log" extension, and with rollOnFileSizeLimit a full file rolls to a numbered
            // sibling file. FileSizeLimitMB is a long, so the byte product does not overflow int.
            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(minimumLevel)
                .Enrich.FromLogContext()
                .WriteTo.Sink(RealTimeLogSink.Instance)
                .WriteTo.File(
                    path: Path.Combine(config.LogPath, "app_.log"),
                    outputTemplate:
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: rollingInterval,
                    fileSizeLimitBytes: config.FileSizeLimitMB * 1024 * 1024,
                    retainedFileCountLimit: config.RetainedFileCountLimit,
                    rollOnFileSizeLimit: true);

            // 控制台输出由配置控制
            if (config.EnableConsole)
            {
                loggerConfig = loggerConfig.WriteTo.Console(
                    outputTemplate:
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
            }

            // Loggers taken from Log.Logger before this line keep the previous instance.
            Log.Logger = loggerConfig.CreateLogger();
            Log.Information("Serilog日志服务初始化完成，日志路径：{LogPath}", config.LogPath);
        }
    }
}
