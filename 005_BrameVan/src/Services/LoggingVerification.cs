/*
 * Exercises a module-scoped logger end to end. RunVerificationAsync writes a banner and then runs
 * the level, template, exception and module-name checks in that order, awaiting the exception
 * check before the last one, and closes with a second banner. Nothing is asserted; success is
 * judged by reading the output, where each check ends with a "✓" line.
 */
using System;
using System.Threading.Tasks;

namespace BrameVan.Services
{
    /// <summary>
    /// 日志系统验证类
    /// 用于验证日志系统是否正常工作
    /// </summary>
    public class LoggingVerification
    {
        private readonly ILoggerService _logger;

        public LoggingVerification(ILoggerService logger)
        {
            _logger = logger?.ForModule<LoggingVerification>() ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 运行完整的日志系统验证
        /// </summary>
        public async Task RunVerificationAsync()
        {
            _logger.Info("========================================");
            _logger.Info("开始日志系统验证测试");
            _logger.Info("========================================");

            // 测试所有日志级别
            TestBasicLogLevels();

            // 测试结构化日志
            TestStructuredLogging();

            // 测试异常日志
            await TestExceptionLoggingAsync();

            // 测试模块名功能
            TestModuleNames();

            _logger.Info("========================================");
            _logger.Info("日志系统验证测试完成");
            _logger.Info("========================================");
        }

        /// <summary>
        /// 测试基本日志级别
        /// </summary>
        private void TestBasicLogLevels()
        {
            _logger.Info("测试 1: 基本日志级别");
            // Under SerilogConfig's default Information minimum level this Debug entry is filtered
            // out, so it is expected to be missing from the output unless MinimumLevel is set to
            // Debug or Verbose.
            _logger.Debug("这是 Debug 级别日志");
            _logger.Info("这是 Info 级别日志");
            _logger.Warn("这是 Warn 级别日志");
            _logger.Error("这是 Error 级别日志");
            _logger.Info("✓ 基本日志级别测试完成");
        }

        /// <summary>
        /// 测试结构化日志
        /// </summary>
        private void TestStructuredLogging()
        {
            _logger.Info("测试 2: 结构化日志");

            int userId = 12345;
            string userName = "张三";
            float voltage = 150.5f;
            int current = 500;
            DateTime timestamp = DateTime.Now;

            _logger.Info("用户登录: UserId={UserId}, UserName={UserName}", userId, userName);
            _logger.Info("设置参数: Voltage={Voltage}kV, Current={Current}μA", voltage, current);
            // The text after the colon is a format string applied to the DateTime when the message
            // is rendered.
            _logger.Info("操作时间: {Timestamp:yyyy-MM-dd HH:mm:ss}", timestamp);
            _logger.Info("✓ 结构化日志测试完成");
        }

        /// <summary>
        /// 测试异常日志
        /// </summary>
        private async Task TestExceptionLoggingAsync()
        {
            _logger.Info("测试 3: 异常日志");

            try
            {
                // 模拟异常
                await Task.Delay(10);
                throw new InvalidOperationException("这是一个测试异常");
            }
            catch (Exception ex)
            {
                // The exception is attached for its stack trace, and its text is also captured
                // separately as the Message property.
                _logger.Error(ex, "捕获到异常: {Message}", ex.Message);
                _logger.Info("✓ 异常日志测试完成");
            }
        }

        /// <summary>
        /// 测试模块名功能
        /// </summary>
        private void TestModuleNames()
        {
            _logger.Info("测试 4: 模块名功能");
            // This line is a literal expectation. With LoggerService the real module name appears
            // in the "[...]" prefix of the same entry, so the two can be compared by eye.
            _logger.Info("当前模块名应该是: BrameVan.Services.LoggingVerification");
            _logger.Info("✓ 模块名测试完成");
        }
    }
}
