/*
 * Wraps a Microsoft.Data.Sqlite transaction behind IDbTransaction, so callers get result objects
 * instead of exceptions. Commit and Rollback each call the inner transaction and log through a
 * logger scoped to the Sqlite.Transaction module. Any exception they meet is turned into a failed
 * DbExecuteResult that carries it. Dispose releases the inner transaction once, guarded by a flag.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using BrameVan.Common.Database.Interfaces;
using BrameVan.Common.Logging.Interfaces;

namespace BrameVan.Common.Database.Implementations
{
    /// <summary>
    /// SQLite 事务类（适配数据库接口规范，实现封装与资源管理）
    /// </summary>
    public class SqliteTransaction : IDbTransaction
    {
        /// <summary>
        /// 内部 SQLite 事务对象（不直接暴露原生实现）
        /// </summary>
        private readonly Microsoft.Data.Sqlite.SqliteTransaction _innerTransaction;

        /// <summary>
        /// 日志服务接口
        /// </summary>
        private readonly ILoggerService _logger;

        /// <summary>
        /// 资源释放标识
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// 构造函数：注入原生事务对象和日志服务
        /// </summary>
        /// <param name="innerTrans">原生 SQLite 事务对象</param>
        /// <param name="logger">日志服务</param>
        /// <exception cref="ArgumentNullException">原生事务对象为空时抛出</exception>
        public SqliteTransaction(
            Microsoft.Data.Sqlite.SqliteTransaction innerTrans,
            ILoggerService logger)
        {
            // A null inner transaction throws here. ForModule is then called on the logger right
            // away, so the logger must not be null either.
            _innerTransaction = innerTrans ?? throw new ArgumentNullException(nameof(innerTrans));
            // 适配框架多模块隔离：传入 SQLite 专属模块名
            _logger = logger.ForModule("Sqlite.Transaction");
        }

        #region 接口实现：事务提交/回滚
        /// <summary>
        /// 提交 SQLite 事务
        /// </summary>
        /// <returns>统一 DB 执行结果封装对象</returns>
        public IDbExecuteResult Commit()
        {
            try
            {
                _innerTransaction.Commit();
                _logger.Debug("SQLite事务提交成功");
                return DbExecuteResult.Success("事务提交成功");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQLite事务提交失败");
                // The error is logged and returned, not rethrown, so callers must check IsSuccess
                // on the result.
                return DbExecuteResult.Fail( "事务提交失败", ex);
            }
        }

        /// <summary>
        /// 回滚 SQLite 事务
        /// </summary>
        /// <returns>统一 DB 执行结果封装对象</returns>
        public IDbExecuteResult Rollback()
        {
            try
            {
                _innerTransaction.Rollback();
                _logger.Debug("SQLite事务回滚成功");
                return DbExecuteResult.Success("事务回滚成功");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQLite事务回滚失败");
                return DbExecuteResult.Fail( "事务回滚失败", ex);
            }
        }
        #endregion

        #region 接口实现：IDisposable（资源释放）
        /// <summary>
        /// 释放事务资源
        /// </summary>
        public void Dispose()
        {
            // After the first call the flag makes Dispose do nothing, so the inner transaction is
            // disposed and the message logged only once.
            if (_isDisposed) return;

            _innerTransaction.Dispose();
            
            _isDisposed = true;
            _logger.Debug("SQLite事务资源已释放");
        }
        #endregion
    }
}
