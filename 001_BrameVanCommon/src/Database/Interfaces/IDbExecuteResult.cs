using System;

namespace BrameVan.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库执行结果接口（适配 SQLite 嵌入式场景）
    /// </summary>
    public interface IDbExecuteResult
    {
        /// <summary>
        /// 操作是否成功
        /// </summary>
        bool IsSuccess { get; set; }

        /// <summary>
        /// 影响行数
        /// </summary>
        int RowsAffected { get; set; }

        /// <summary>
        /// 成功/失败提示消息
        /// </summary>
        string Message { get; set; }

        /// <summary>
        /// 异常信息（无异常则为 null）
        /// </summary>
        Exception Exception { get; set; }
    }
}
