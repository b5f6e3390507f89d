using System;

namespace BrameVan.Services
{
    /// <summary>
    /// 日志服务接口，提供统一的日志记录能力
    /// </summary>
    public interface ILoggerService
    {
        /// <summary>
        /// 创建绑定到特定类型的日志服务，日志输出时会包含类型名称
        /// </summary>
        /// <typeparam name="T">模块类型，自动提取类型的完整名称作为模块名</typeparam>
        /// <returns>新的日志服务实例</returns>
        ILoggerService ForModule<T>();

        /// <summary>
        /// 创建绑定到特定模块名称的日志服务，日志输出时会包含模块名称
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        /// <returns>新的日志服务实例</returns>
        ILoggerService ForModule(string moduleName);

        /// <summary>
        /// 记录调试级别日志
        /// </summary>
        void Debug(string message);

        /// <summary>
        /// 记录调试级别日志（结构化参数）
        /// </summary>
        void Debug(string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录信息级别日志
        /// </summary>
        void Info(string message);

        /// <summary>
        /// 记录信息级别日志（结构化参数）
        /// </summary>
        void Info(string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录警告级别日志
        /// </summary>
        void Warn(string message);

        /// <summary>
        /// 记录警告级别日志（结构化参数）
        /// </summary>
        void Warn(string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录错误级别日志
        /// </summary>
        void Error(string message);

        /// <summary>
        /// 记录错误级别日志（结构化参数）
        /// </summary>
        void Error(string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录带异常的错误日志
        /// </summary>
        void Error(Exception exception, string message);

        /// <summary>
        /// 记录带异常的错误日志（结构化参数）
        /// </summary>
        void Error(Exception exception, string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录致命级别日志
        /// </summary>
        void Fatal(string message);

        /// <summary>
        /// 记录致命级别日志（结构化参数）
        /// </summary>
        void Fatal(string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// 记录带异常的致命错误日志
        /// </summary>
        void Fatal(Exception exception, string message);

        /// <summary>
        /// 记录带异常的致命错误日志（结构化参数）
        /// </summary>
        void Fatal(Exception exception, string messageTemplate, params object[] propertyValues);
    }
}
