using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using BrameVan.Common.Database.Models;

namespace BrameVan.Common.Database.Interfaces
{
    /// <summary>
    /// 数据库上下文接口（核心契约，适配 SQLite 嵌入式场景，满足数据库接口规范）
    /// 设计要点：1. 继承 IDisposable，强制资源释放；2. 统一返回 IDbExecuteResult，
    /// 业务代码无需接触原生异常；3. 支持事务、参数化查询、分页查询
    /// </summary>
    public interface IDbContext : IDisposable
    {
        #region 连接管理（适配 SQLite 嵌入式场景）
        /// <summary>
        /// 同步打开 SQLite 连接
        /// </summary>
        /// <returns>统一结果对象，替代 bool 返回值，便于错误诊断</returns>
        IDbExecuteResult OpenConnection();

        /// <summary>
        /// 异步打开 SQLite 连接
        /// </summary>
        /// <returns>异步任务，返回统一结果对象</returns>
        Task<IDbExecuteResult> OpenConnectionAsync();

        /// <summary>
        /// 开启 SQLite 事务
        /// </summary>
        /// <returns>统一结果对象及事务对象</returns>
        (IDbExecuteResult Result, IDbTransaction? Transaction) BeginTransaction();
        #endregion

        #region 增删改操作（返回 IDbExecuteResult，符合数据库接口规范）
        /// <summary>
        /// 执行非查询 SQL（增/删/改），使用参数化查询，防止 SQL 注入
        /// </summary>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用，避免安全风险）</param>
        /// <returns>统一结果对象</returns>
        IDbExecuteResult ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null);

        /// <summary>
        /// 执行非查询 SQL（增/删/改），使用参数化查询，防止 SQL 注入
        /// </summary>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>异步任务，返回统一结果对象</returns>
        Task<IDbExecuteResult> ExecuteNonQueryAsync(string sql, Dictionary<string, object> parameters = null);
        #endregion

        #region 查询操作（输出 IDbExecuteResult，符合数据库接口规范）
        /// <summary>
        /// 执行标量查询（如 COUNT、MAX、SUM 等），使用参数化查询
        /// </summary>
        /// <typeparam name="T">查询单条结果的类型（String/Int32/DateTime 等基础类型）</typeparam>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>统一结果对象</returns>
        (IDbExecuteResult Result, T? Value) ExecuteScalar<T>(string sql, Dictionary<string, object> parameters = null);

        /// <summary>
        /// 执行标量查询（如 COUNT、MAX、SUM 等），使用参数化查询
        /// </summary>
        /// <typeparam name="T">查询结果类型（String/Int32/DateTime 等基础类型）</typeparam>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>异步任务，返回统一结果对象</returns>
        Task<(IDbExecuteResult Result, T? Value)> ExecuteScalarAsync<T>(string sql, Dictionary<string, object> parameters = null);

        /// <summary>
        /// 执行查询并返回 DataTable
        /// </summary>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>统一结果对象</returns>
        (IDbExecuteResult Result, DataTable? Data) ExecuteDataTable(string sql, Dictionary<string, object> parameters = null);

        /// <summary>
        /// 异步执行查询，返回 DataTable
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>异步任务，返回统一结果对象</returns>
        Task<(IDbExecuteResult Result, DataTable? Data)> ExecuteDataTableAsync(string sql, Dictionary<string, object> parameters = null);

        /// <summary>
        /// 执行查询并映射为实体列表
        /// </summary>
        /// <typeparam name="T">实体类型（需提供无参构造函数）</typeparam>
        /// <param name="sql">SQL 语句（禁用 SQL 拼接）</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>统一结果对象</returns>
        (IDbExecuteResult Result, List<T>? Data) QueryList<T>(string sql, Dictionary<string, object> parameters = null) where T : new();

        /// <summary>
        /// 异步执行查询并映射为实体列表
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">参数化查询的键值对（可选，推荐使用）</param>
        /// <returns>异步任务，返回统一结果对象</returns>
        Task<(IDbExecuteResult Result, List<T>? Data)> QueryListAsync<T>(string sql, Dictionary<string, object> parameters = null) where T : new();

        /// <summary>
        /// 分页查询核心方法（泛型版）
        /// 自动组装分页SQL + 预查询总数 + 参数化 + 统一分页入参 + IDbExecuteResult 返回
        /// </summary>
        /// <typeparam name="T">分页实体类型（SQLite映射的实体）</typeparam>
        /// <param name="sql">原始查询SQL（无需携带分页、count查询，仅基础查询）</param>
        /// <param name="pagination">统一分页请求参数</param>
        /// <param name="parameters">查询参数（参数化，防SQL注入）</param>
        /// <returns>统一返回格式：IDbExecuteResult + 分页数据实体</returns>
        (IDbExecuteResult Result, PaginationResponse<T>? Data) QueryPaged<T>(string sql,
                                                                                                     PaginationRequest pagination,
                                                                                                     Dictionary<string, object> parameters = null)
             where T : new();

        /// <summary>
        /// 异步分页查询核心方法（泛型版）
        /// 自动组装分页SQL + 预查询总数 + 参数化 + 统一分页入参 + IDbExecuteResult 返回
        /// </summary>
        /// <typeparam name="T">分页实体类型（SQLite映射的实体）</typeparam>
        /// <param name="sql">原始查询SQL（无需携带分页、count查询，仅基础查询）</param>
        /// <param name="pagination">统一分页请求参数</param>
        /// <param name="parameters">查询参数（参数化，防SQL注入）</param>
        /// <returns>统一返回格式：IDbExecuteResult + 分页数据实体</returns>
        Task<(IDbExecuteResult Result, PaginationResponse<T>? Data)> QueryPagedAsync<T>(
                string sql,
                PaginationRequest pagination,
                Dictionary<string, object>? parameters = null)
            where T : new();
        #endregion
    }
}
