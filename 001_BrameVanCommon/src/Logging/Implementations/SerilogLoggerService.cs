using System;
using Serilog;
using BrameVan.Common.Logging.Interfaces;

namespace BrameVan.Common.Logging.Implementations
{
    /// <summary>
    /// 基于 Serilog 的日志服务实现，封装 ILoggerService 接口
    /// </summary>
    public class SerilogLoggerService : ILoggerService
    {
        private ILogger _logger;

        /// <summary>
        /// 默认构造函数，使用全局 Serilog Logger
        /// </summary>
        public SerilogLoggerService()
        {
            // Captures Log.Logger at construction time, not on each call, so create this service
            // only after SerilogInitializer.Initialize has run.
            _logger = Log.Logger;
        }

        /// <summary>
        /// 私有构造函数，用于创建带 SourceContext 的子 Logger
        /// </summary>
        private SerilogLoggerService(ILogger logger)
        {
            // A null logger falls back to the global logger, so _logger is never null after
            // construction.
            _logger = logger ?? Log.Logger;
        }

        /// <summary>
        /// 记录调试级别日志
        /// </summary>
        public void Debug(string message, params object[] args)
        {
            _logger.Debug(message, args);
        }

        /// <summary>
        /// 记录信息级别日志
        /// </summary>
        public void Info(string message, params object[] args)
        {
            _logger.Information(message, args);
        }

        /// <summary>
        /// 记录警告级别日志
        /// </summary>
        public void Warn(string message, params object[] args)
        {
            _logger.Warning(message, args);
        }

        /// <summary>
        /// 记录错误级别日志
        /// </summary>
        public void Error(Exception ex, string message, params object[] args)
        {
            // The exception is passed separately so the file and console output write it at the
            // {Exception} placeholder.
            _logger.Error(ex, message, args);
        }

        /// <summary>
        /// 记录致命错误级别日志
        /// </summary>
        public void Fatal(Exception ex, string message, params object[] args)
        {
            _logger.Fatal(ex, message, args);
        }

        /// <summary>
        /// 创建带模块名 SourceContext 标签的子 Logger
        /// </summary>
        public ILoggerService ForModule(string moduleName)
        {
            // A null or empty name returns this same instance, so no SourceContext tag is added.
            if (string.IsNullOrEmpty(moduleName))
            {
                return this;
            }

            // Each call builds a new child logger; repeated calls stack tags on a copy and leave
            // this instance unchanged.
            var scoped = _logger.ForContext("SourceContext", moduleName);
            return new SerilogLoggerService(scoped);
        }
    }
}
