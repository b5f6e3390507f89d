/*
 * Shows how a consumer wraps an injected ILoggerService in a module-scoped logger once, in its
 * constructor, and then logs through it. It covers plain messages, template messages with named
 * properties, and caught exceptions. With LoggerService, each entry from the stored logger carries
 * the full type name both as a "[...]" message prefix and as a Module property.
 */
using System;
using System.Threading.Tasks;

namespace BrameVan.Services
{
    /// <summary>
    /// 日志系统使用示例
    /// 展示如何在服务中注入和使用日志服务
    /// </summary>
    public class LoggingExample
    {
        private readonly ILoggerService _logger;

        /// <summary>
        /// 构造函数注入日志服务
        /// 推荐使用 ForModule<T>() 来创建模块特定的日志服务
        /// </summary>
        /// <param name="logger">日志服务</param>
        public LoggingExample(ILoggerService logger)
        {
            // A null argument makes the ?. produce null, which falls through to the throw. With
            // LoggerService, ForModule builds from the base Serilog logger, so an argument that
            // already had a module gets that module replaced, not nested.
            _logger = logger?.ForModule<LoggingExample>() ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 基本日志记录示例
        /// </summary>
        public void BasicLoggingExample()
        {
            // 调试日志 - 用于开发调试
            _logger.Debug("这是调试信息");

            // 信息日志 - 记录一般性信息
            _logger.Info("应用程序启动成功");

            // 警告日志 - 记录需要关注但不影响功能的情况
            _logger.Warn("连接不稳定，正在重试...");

            // 错误日志 - 记录错误但不会导致程序停止
            _logger.Error("操作失败");

            // 致命日志 - 记录严重错误
            _logger.Fatal("系统崩溃");
        }

        /// <summary>
        /// 带参数的日志记录示例
        /// </summary>
        public void StructuredLoggingExample()
        {
            int userId = 12345;
            string action = "登录";
            float voltage = 150.5f;
            int current = 500;

            // 使用消息模板和参数
            _logger.Info("用户 {UserId} 执行了操作 {Action}", userId, action);
            // Values bind to placeholders by position, not by name: 150.5f fills {Voltage} and 500
            // fills {Current}, and each value is also kept as a structured property.
            _logger.Info("设置电压为 {Voltage} kV，电流为 {Current} μA", voltage, current);
        }

        /// <summary>
        /// 异常日志记录示例
        /// </summary>
        public async Task ExceptionLoggingExample()
        {
            try
            {
                // 模拟一个异常
                await Task.Delay(100);
                // The throw comes after the await but inside the same try, so the catch below
                // handles it and the returned task completes without a fault.
                throw new InvalidOperationException("模拟异常");
            }
            catch (Exception ex)
            {
                // 记录异常及其堆栈跟踪
                _logger.Error(ex, "操作失败：参数={Parameter}", "test");

                // 简单的异常记录
                _logger.Error(ex, "操作失败");

                // 致命错误记录
                _logger.Fatal(ex, "系统发生致命错误");
            }
        }

        /// <summary>
        /// 模块名称示例
        /// </summary>
        public void DifferentModuleNameExample(ILoggerService logger)
        {
            // 方式1: 使用泛型指定模块名（推荐）
            var paramLogger = logger.ForModule<LoggingExample>();
            paramLogger.Info("使用泛型推断的模块名");

            // 方式2: 使用字符串指定模块名（适用于动态场景）
            var deviceLogger = logger.ForModule("CustomModule");
            // Entries here are prefixed "[CustomModule]", while paramLogger above produces the
            // same prefix as _logger.
            deviceLogger.Info("使用自定义模块名");

            // 方式3: 不指定模块名（使用原始 logger）
            logger.Info("没有模块名");
        }

        /// <summary>
        /// 业务场景示例 - 硬件初始化
        /// </summary>
        public async Task<bool> BusinessScenarioExample()
        {
            _logger.Info("开始初始化硬件...");

            try
            {
                // 记录详细的调试信息
                _logger.Debug("步骤 1: 检查硬件连接");
                await Task.Delay(100);

                _logger.Debug("步骤 2: 加载配置");
                var config = LoadConfig();
                _logger.Info("配置加载成功：{ConfigName}", config);

                _logger.Debug("步骤 3: 建立连接");
                await Task.Delay(100);

                _logger.Info("硬件初始化成功");
                return true;
            }
            catch (Exception ex)
            {
                // Failure is reported by returning false instead of rethrowing, so callers have to
                // check the result.
                _logger.Error(ex, "硬件初始化失败");
                return false;
            }
        }

        /// <summary>
        /// 辅助方法：模拟加载配置
        /// </summary>
        private string LoadConfig()
        {
            return "DefaultConfig";
        }
    }
}
