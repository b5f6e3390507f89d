using System;

namespace BrameVan.Common.Logging.Interfaces
{
    /// <summary>
    /// 日志服务接口（统一日志输出标准，支持按业务模块隔离日志，
    /// 解耦具体日志实现（如Serilog））
    /// 规范：框架所有日志输出需通过本接口实现，禁止直接调用具体日志实现
    /// </summary>
    public interface ILoggerService
    {
        /// <summary>
        /// 调试日志（开发阶段使用）
        /// </summary>
        /// <param name="message">日志内容（支持格式化参数）</param>
        /// <param name="args">日志参数（可选）</param>
        void Debug(string message, params object[] args);

        /// <summary>
        /// 信息日志（正常业务操作流程）
        /// </summary>
        /// <param name="message">日志内容（支持格式化参数）</param>
        /// <param name="args">日志参数（可选）</param>
        void Info(string message, params object[] args);

        /// <summary>
        /// 警告日志（非核心异常，不影响程序正常执行）
        /// </summary>
        /// <param name="message">日志内容（支持格式化参数）</param>
        /// <param name="args">日志参数（可选）</param>
        void Warn(string message, params object[] args);

        /// <summary>
        /// 错误日志（可捕获异常，但会影响部分功能）
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <param name="message">日志内容（支持格式化参数）</param>
        /// <param name="args">日志参数（可选）</param>
        void Error(Exception ex, string message, params object[] args);

        /// <summary>
        /// 致命错误日志（程序崩溃/核心功能异常）
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <param name="message">日志内容（支持格式化参数）</param>
        /// <param name="args">日志参数（可选）</param>
        void Fatal(Exception ex, string message, params object[] args);

        /// <summary>
        /// 按业务模块隔离日志（绑定模块后，输出自动携带模块标识，便于过滤）
        /// </summary>
        /// <param name="moduleName">业务模块名（如Sqlite.Transaction）</param>
        /// <returns>绑定模块后的日志服务实例</returns>
        ILoggerService ForModule(string moduleName);
    }
}
