using System;

namespace BrameVan.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库事务接口（统一原生事务差异）
    /// 设计要点：1. 继承 IDisposable，强制资源释放；2. Commit/Rollback 返回统一结果
    /// </summary>
    public interface IDbTransaction : IDisposable
    {
        /// <summary>
        /// 提交事务（统一框架，无需持有原生 SqliteTransaction）
        /// </summary>
        /// <returns>统一结果对象（成功/失败）</returns>
        IDbExecuteResult Commit();

        /// <summary>
        /// 回滚事务（统一框架，无需持有原生 SqliteTransaction）
        /// </summary>
        /// <returns>统一结果对象（成功/失败）</returns>
        IDbExecuteResult Rollback();
    }
}
