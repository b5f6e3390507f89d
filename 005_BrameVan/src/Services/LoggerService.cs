using Serilog;
using System;

namespace BrameVan.Services
{
    /// <summary>
    /// 日志服务实现类，封装 Serilog
    /// </summary>
    public class LoggerService : ILoggerService
    {
        /// <summary>
        /// Shared Serilog logger; ForModule instances reuse it instead of building a new pipeline.
        /// </summary>
        private readonly ILogger _logger;
        private readonly string? _moduleName;

        /// <summary>
        /// 无参构造函数（用于 XAML 依赖注入）
        /// </summary>
        public LoggerService() : this(Log.Logger, null)
        {
        }

        /// <summary>
        /// 使用指定的 Serilog Logger 创建日志服务
        /// </summary>
        /// <param name="logger">Serilog Logger 实例</param>
        public LoggerService(ILogger logger) : this(logger, null)
        {
        }

        /// <summary>
        /// Sole place the fields are set; a null logger fails here, so every instance holds a
        /// usable logger and an immutable module name.
        /// </summary>
        private LoggerService(ILogger logger, string? moduleName)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _moduleName = moduleName;
        }

        /// <summary>
        /// 创建绑定到特定模块名称的日志服务
        /// </summary>
        /// <typeparam name="T">模块类型，自动提取类型的完整名称作为模块名</typeparam>
        /// <returns>新的日志服务实例</returns>
        public ILoggerService ForModule<T>()
        {
            // FullName is null for some generic parameter types, so the short Name is the fallback
            // and a module name is never null here.
            var moduleName = typeof(T).FullName ?? typeof(T).Name;
            return new LoggerService(_logger, moduleName);
        }

        /// <summary>
        /// 创建绑定到特定模块名称的日志服务
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        /// <returns>新的日志服务实例</returns>
        public ILoggerService ForModule(string moduleName)
        {
            // Rejects null, empty and whitespace names, so a module-bound instance always carries
            // a non-blank tag.
            if (string.IsNullOrWhiteSpace(moduleName))
                throw new ArgumentException("模块名不能为空", nameof(moduleName));

            return new LoggerService(_logger, moduleName);
        }

        /// <summary>
        /// 获取带模块名的 Serilog Logger
        /// </summary>
        /// <returns>带模块名的 Logger</returns>
        private ILogger GetLogger()
        {
            // Adds the module as a structured "Module" property so sinks can filter on it; with no
            // module the shared logger is used unchanged.
            return string.IsNullOrEmpty(_moduleName) ? _logger : _logger.ForContext("Module", _moduleName);
        }

        /// <summary>
        /// 记录调试级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Debug(string message)
        {
            GetLogger().Debug(FormatMessage(message));
        }

        /// <summary>
        /// 记录调试级别日志（结构化参数）
        /// </summary>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Debug(string messageTemplate, params object[] propertyValues)
        {
            // Only the template gets the prefix; property values pass through untouched, so
            // template placeholders still bind by position.
            GetLogger().Debug(FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录信息级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Info(string message)
        {
            GetLogger().Information(FormatMessage(message));
        }

        /// <summary>
        /// 记录信息级别日志（结构化参数）
        /// </summary>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Info(string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Information(FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录警告级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Warn(string message)
        {
            GetLogger().Warning(FormatMessage(message));
        }

        /// <summary>
        /// 记录警告级别日志（结构化参数）
        /// </summary>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Warn(string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Warning(FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录错误级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Error(string message)
        {
            GetLogger().Error(FormatMessage(message));
        }

        /// <summary>
        /// 记录错误级别日志（结构化参数）
        /// </summary>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Error(string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Error(FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录带异常的错误日志
        /// </summary>
        /// <param name="exception">异常对象</param>
        /// <param name="message">日志消息</param>
        public void Error(Exception exception, string message)
        {
            GetLogger().Error(exception, FormatMessage(message));
        }

        /// <summary>
        /// 记录带异常的错误日志（结构化参数）
        /// </summary>
        /// <param name="exception">异常对象</param>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Error(exception, FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录致命级别日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Fatal(string message)
        {
            GetLogger().Fatal(FormatMessage(message));
        }

        /// <summary>
        /// 记录致命级别日志（结构化参数）
        /// </summary>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Fatal(string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Fatal(FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 记录带异常的致命错误日志
        /// </summary>
        /// <param name="exception">异常对象</param>
        /// <param name="message">日志消息</param>
        public void Fatal(Exception exception, string message)
        {
            GetLogger().Fatal(exception, FormatMessage(message));
        }

        /// <summary>
        /// 记录带异常的致命错误日志（结构化参数）
        /// </summary>
        /// <param name="exception">异常对象</param>
        /// <param name="messageTemplate">日志消息模板</param>
        /// <param name="propertyValues">消息模板参数</param>
        public void Fatal(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            GetLogger().Fatal(exception, FormatMessage(messageTemplate), propertyValues);
        }

        /// <summary>
        /// 格式化日志消息，如果有模块名则在消息前添加模块标识
        /// </summary>
        /// <param name="message">原始消息</param>
        /// <returns>格式化后的消息</returns>
        private string FormatMessage(string message)
        {
            // The module tag is also written into the message text, because the file, console and
            // debug output templates print only the message and not the Module property. For
            // module "A.B" and message "x" the output is "[A.B] x".
            return string.IsNullOrEmpty(_moduleName) ? message : $"[{_moduleName}] {message}";
        }
    }
}
