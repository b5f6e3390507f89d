using System;
using BrameVan.Common.Database.Interfaces;

namespace BrameVan.Common.Database.Implementations
{
    /// <summary>
    /// 数据库写操作执行结果模型
    /// </summary>
    public class DbExecuteResult : IDbExecuteResult
    {
        /// <summary>
        /// 执行是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 结果描述信息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 受影响的行数
        /// </summary>
        public int RowsAffected { get; set; }

        /// <summary>
        /// 异常信息（执行失败时记录）
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 快捷创建成功结果
        /// </summary>
        /// <param name="message">成功描述信息，默认为"执行成功"</param>
        /// <param name="rowsAffected">受影响的行数，默认为 0</param>
        public static DbExecuteResult Success(string message = "执行成功", int rowsAffected = 0)
        {
            // Success always has Exception left null; RowsAffected defaults to 0 even when rows
            // were written, unless the caller passes the count.
            return new DbExecuteResult
            {
                IsSuccess = true,
                Message = message,
                RowsAffected = rowsAffected
            };
        }

        /// <summary>
        /// 快捷创建失败结果
        /// </summary>
        /// <param name="message">失败原因描述</param>
        /// <param name="ex">异常对象（可选）</param>
        /// <param name="rowsAffected">受影响的行数，默认为 0</param>
        public static DbExecuteResult Fail(string message, Exception ex = null, int rowsAffected = 0)
        {
            // Message is stored as given, so a null message stays null here instead of the
            // string.Empty default. RowsAffected can be non-zero so a partly applied write can
            // report its count.
            return new DbExecuteResult
            {
                IsSuccess = false,
                Message = message,
                Exception = ex,
                RowsAffected = rowsAffected
            };
        }
    }
}
