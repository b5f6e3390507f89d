/*
 * Wraps one lazily opened SQLite connection and runs parameterized SQL through it. The open,
 * transaction, query and execute methods log any exception and return it inside a result object
 * instead of throwing. Each statement is built by CreateCommand, which opens the connection on
 * demand and enlists the transaction started by BeginTransaction. Row queries first fill an
 * untyped DataTable, and the entity and paged queries build on that table, mapping columns onto
 * public properties by name. Paging runs two statements over the caller's SQL, a wrapped COUNT and
 * a LIMIT/OFFSET page, after checking the ORDER BY text against a whitelist pattern.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BrameVan.Common.Configs;
using BrameVan.Common.Database.Helpers;
using BrameVan.Common.Database.Interfaces;
using BrameVan.Common.Database.Models;
using BrameVan.Common.Logging.Interfaces;
using IDbTransaction = BrameVan.Common.Database.Interfaces.IDbTransaction;

namespace BrameVan.Common.Database.Implementations
{
    /// <summary>
    /// SQLite数据库上下文（核心类）
    /// 基于 Microsoft.Data.Sqlite，覆盖所有查询/执行方法
    /// 实现：IDbContext接口；实现了IDisposable
    /// </summary>
    public class SqliteContext : IDbContext, IDisposable
    {
        private readonly SqliteConfig _config;          // 强类型SQLite配置
        private readonly ILoggerService _logger;        // 日志（自动追加标签）
        /// <summary>
        /// OpenConnection replaces this field with a new connection whenever it finds it null or
        /// not open.
        /// </summary>
        private SqliteConnection _connection;           // 持久化连接（避免频繁新建）
        /// <summary>
        /// Only BeginTransaction assigns this field, and nothing resets it after commit or
        /// rollback. CreateCommand instead checks whether the transaction still holds the
        /// connection.
        /// </summary>
        private Microsoft.Data.Sqlite.SqliteTransaction _activeTransaction; // 当前事务（命令自动加入）
        private bool _isDisposed = false;               // Dispose标记（防止重复释放）

        // 排序子句白名单：列名（可带表前缀）+ 可选 ASC/DESC，逗号分隔
        private static readonly Regex SafeOrderByRegex = new Regex(
            @"^\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_\.]*(\s+(ASC|DESC))?)*\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The constructor only prepares the directory. No connection is opened until the first
        /// call that needs one.
        /// </summary>
        public SqliteContext(
            SqliteConfig config,
            ILoggerService logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger.ForModule("Sqlite.Context");

            // 自动创建数据库目录（如果配置允许）
            if (_config.CreateIfNotExists)
            {
                // A bare file name such as app.db gives an empty directory part, so no directory
                // is created.
                var dbDir = System.IO.Path.GetDirectoryName(_config.DbFilePath);
                if (!string.IsNullOrEmpty(dbDir) && !System.IO.Directory.Exists(dbDir))
                {
                    System.IO.Directory.CreateDirectory(dbDir);
                    _logger.Info("自动创建数据库目录：{DirPath}", dbDir);
                }
            }
        }

        #region 连接管理

        /// <summary>
        /// Reuses the shared connection while it is open; otherwise it assigns a new connection
        /// built from the config's connection string. Failures are logged and returned as a Fail
        /// result rather than thrown.
        /// </summary>
        public IDbExecuteResult OpenConnection()
        {
            try
            {
                // 连接已打开则直接返回
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    return DbExecuteResult.Success("连接已打开");
                }

                // 新建连接并打开
                _connection = new SqliteConnection(_config.GetConnectionString());
                _connection.Open();

                _logger.Debug("SQLite连接已打开：{DbPath}", _config.DbFilePath);

                // 启用WAL模式（提升并发写入性能，避免写入阻塞读取）
                if (_config.EnableWalMode)
                {
                    using var walCmd = new SqliteCommand("PRAGMA journal_mode=WAL;", _connection);
                    walCmd.ExecuteNonQuery();
                    _logger.Debug("SQLite已启用WAL模式");
                }

                return DbExecuteResult.Success("连接打开成功");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQLite连接打开失败：{DbPath}", _config.DbFilePath);
                return DbExecuteResult.Fail("连接打开失败", ex);
            }
        }

        public async Task<IDbExecuteResult> OpenConnectionAsync() // 异步版本
        {
            try
            {
                // 连接已打开则直接返回
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    return DbExecuteResult.Success("连接已打开");
                }

                // 新建连接并异步打开
                _connection = new SqliteConnection(_config.GetConnectionString());
                await _connection.OpenAsync();

                _logger.Debug("SQLite连接已异步打开：{DbPath}", _config.DbFilePath);

                // 启用WAL模式（异步）
                if (_config.EnableWalMode)
                {
                    using var cmd = new SqliteCommand("PRAGMA journal_mode=WAL;", _connection);
                    await cmd.ExecuteNonQueryAsync();
                }

                return DbExecuteResult.Success("连接异步打开成功");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQLite连接异步打开失败：{DbPath}", _config.DbFilePath);
                return DbExecuteResult.Fail("连接异步打开失败", ex);
            }
        }

        /// <summary>
        /// Used by CreateCommand and BeginTransaction to open on demand. An open failure becomes an
        /// InvalidOperationException, which the calling method's catch block turns back into a Fail
        /// result.
        /// </summary>
        private SqliteConnection GetValidConnection()
        {
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                var openResult = OpenConnection();
                if (!openResult.IsSuccess)
                {
                    throw new InvalidOperationException($"获取SQLite连接失败：{openResult.Message}");
                }
            }
            return _connection;
        }

        #endregion

        #region 事务管理

        /// <summary>
        /// The transaction is created on the shared connection, and commands built by CreateCommand
        /// join it until it is committed or rolled back.
        /// </summary>
        public (IDbExecuteResult Result, IDbTransaction Transaction) BeginTransaction()
        {
            try
            {
                // Opening here lets a transaction be started before any other call has touched the
                // database.
                var connection = GetValidConnection();
                // Microsoft.Data.Sqlite requires each command on a connection with an active
                // transaction to carry that transaction; CreateCommand attaches it.
                var transaction = _activeTransaction = connection.BeginTransaction();
                var dbTransaction = new SqliteTransaction(transaction, _logger);
                _logger.Debug("SQLite事务已开始");
                return (DbExecuteResult.Success("事务开始成功"), dbTransaction);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQLite事务开始失败");
                return (DbExecuteResult.Fail("事务开始失败", ex), null);
            }
        }

        #endregion

        #region 基础执行

        /// <summary>
        /// The affected-row count comes straight from the provider. Any exception, including a
        /// failed open inside CreateCommand, yields Fail carrying that exception.
        /// </summary>
        public IDbExecuteResult ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                int rowsAffected = cmd.ExecuteNonQuery();
                _logger.Debug("SQL执行成功，影响行数：{Rows}", rowsAffected);
                return DbExecuteResult.Success("执行成功", rowsAffected);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL执行失败：{Sql}", sql);
                return DbExecuteResult.Fail("执行失败", ex);
            }
        }

        // 异步执行非查询SQL
        public async Task<IDbExecuteResult> ExecuteNonQueryAsync(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                int rowsAffected = await cmd.ExecuteNonQueryAsync();
                _logger.Debug("SQL异步执行成功，影响行数：{Rows}", rowsAffected);
                return DbExecuteResult.Success("异步执行成功", rowsAffected);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL异步执行失败：{Sql}", sql);
                return DbExecuteResult.Fail("异步执行失败", ex);
            }
        }

        public (IDbExecuteResult Result, T Value) ExecuteScalar<T>(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                // The provider returns its own storage types, for example Int64 for integer
                // columns and for COUNT(*), so a requested int usually goes through the conversion
                // below.
                var scalar = cmd.ExecuteScalar();

                // 类型转换（处理Null值）
                T value = default(T);
                // A SQL NULL, or a query that returns no row at all, leaves default(T), which is 0
                // for int and null for int?.
                if (scalar != null && scalar != DBNull.Value)
                {
                    if (scalar is T typedValue)
                    {
                        value = typedValue;
                    }
                    else
                    {
                        // Worked case: T is int and the scalar is the long 42, so the is-test
                        // fails and ChangeType(42L, int) gives 42. For int? the target becomes
                        // int, and the boxed int then unboxes to int?. A long beyond the Int32
                        // range throws OverflowException, which returns Fail with default(T).
                        value = (T)Convert.ChangeType(scalar, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                    }
                }

                // Boxing the value lets a null reference-type result be logged as the word null.
                object displayValue = value != null ? (object)value : "null";
                _logger.Debug("SQL标量查询成功，返回值：{Value}", displayValue);
                return (DbExecuteResult.Success("标量查询成功"), value);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL标量查询失败：{Sql}", sql);
                return (DbExecuteResult.Fail("标量查询失败", ex), default(T));
            }
        }

        // 异步执行SQL查询单个值
        public async Task<(IDbExecuteResult Result, T Value)> ExecuteScalarAsync<T>(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                // Uses the same null handling and conversion rules as ExecuteScalar; only the
                // execute call is awaited.
                var scalar = await cmd.ExecuteScalarAsync();

                // 类型转换（处理Null值）
                T value = default(T);
                if (scalar != null && scalar != DBNull.Value)
                {
                    if (scalar is T typedValue)
                    {
                        value = typedValue;
                    }
                    else
                    {
                        value = (T)Convert.ChangeType(scalar, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                    }
                }

                object displayValue = value != null ? (object)value : "null";
                _logger.Debug("SQL异步标量查询成功，返回值：{Value}", displayValue);
                return (DbExecuteResult.Success("异步标量查询成功"), value);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL异步标量查询失败：{Sql}", sql);
                return (DbExecuteResult.Fail("异步标量查询失败", ex), default(T));
            }
        }

        #endregion

        #region 查询与映射

        public (IDbExecuteResult Result, DataTable Data) ExecuteDataTable(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                // The whole result is read into memory. Two result columns with the same name,
                // such as a.id and b.id without aliases, make Columns.Add throw
                // DuplicateNameException, which ends in a Fail result.
                using var reader = cmd.ExecuteReader();

                // 填充DataTable
                var dataTable = new DataTable();
                // 添加列
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // SQLite types each value, not each column: a later row may hold another
                    // storage class than the first, so the cells keep each value as read.
                    dataTable.Columns.Add(reader.GetName(i), typeof(object));
                }

                // 添加行
                while (reader.Read())
                {
                    var row = dataTable.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // SQL NULL is stored as DBNull.Value, which the entity mapper tests for so
                        // it can leave that property untouched.
                        row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    }
                    dataTable.Rows.Add(row);
                }

                _logger.Debug("SQL查询成功，返回DataTable行数：{Rows}", dataTable.Rows.Count);
                return (DbExecuteResult.Success("查询成功"), dataTable);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL查询DataTable失败：{Sql}", sql);
                return (DbExecuteResult.Fail("查询失败", ex), null);
            }
        }

        // 异步执行SQL查询（返回DataTable）
        public async Task<(IDbExecuteResult Result, DataTable Data)> ExecuteDataTableAsync(string sql, Dictionary<string, object> parameters = null)
        {
            try
            {
                LogSql(sql, parameters);
                using var cmd = CreateCommand(sql, parameters);
                using var reader = await cmd.ExecuteReaderAsync(); // 异步执行

                // 填充DataTable（异步读取）
                var dataTable = new DataTable();
                // 添加列
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Columns are set up as in ExecuteDataTable, so both variants give identical
                    // tables for the same query.
                    dataTable.Columns.Add(reader.GetName(i), typeof(object));
                }

                // 添加行
                while (await reader.ReadAsync())
                {
                    var row = dataTable.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Only the null test is awaited per cell; the value itself is read
                        // synchronously from the loaded row.
                        row[i] = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);
                    }
                    dataTable.Rows.Add(row);
                }

                _logger.Debug("SQL异步查询成功，返回DataTable行数：{Rows}", dataTable.Rows.Count);
                return (DbExecuteResult.Success("异步查询成功"), dataTable);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL异步查询DataTable失败：{Sql}", sql);
                return (DbExecuteResult.Fail("异步查询失败", ex), null);
            }
        }

        /// <summary>
        /// Maps the finished DataTable to entities. On a failed query it passes the original
        /// failure result through with an empty list, so every path returns a non-null list.
        /// </summary>
        public (IDbExecuteResult Result, List<T> Data) QueryList<T>(string sql, Dictionary<string, object> parameters = null)
            where T : new()
        {
            try
            {
                // 1. 执行DataTable查询
                var (result, dataTable) = ExecuteDataTable(sql, parameters);

                if (!result.IsSuccess || dataTable == null)
                {
                    return (result, new List<T>());
                }

                // 2. DataTable转实体列表（反射映射，简化实现）
                var entityList = MapDataTableToEntityList<T>(dataTable);
                // A mapping exception, such as text that cannot convert to a property's type, is
                // caught below and reported as Fail.
                return (DbExecuteResult.Success("实体列表查询成功"), entityList);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL查询实体列表失败：{Sql}", sql);
                return (DbExecuteResult.Fail("实体列表查询失败", ex), new List<T>());
            }
        }

        // 异步执行SQL查询（返回实体列表）
        public async Task<(IDbExecuteResult Result, List<T> Data)> QueryListAsync<T>(
            string sql,
            Dictionary<string, object> parameters = null)
            where T : new()
        {
            try
            {
                var (result, dataTable) = await ExecuteDataTableAsync(sql, parameters);
                if (!result.IsSuccess || dataTable == null)
                {
                    return (result, new List<T>());
                }

                // Mapping stays synchronous; only the query is awaited.
                var entityList = MapDataTableToEntityList<T>(dataTable);
                return (DbExecuteResult.Success("异步实体列表查询成功"), entityList);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL异步查询实体列表失败：{Sql}", sql);
                return (DbExecuteResult.Fail("异步实体列表查询失败", ex), new List<T>());
            }
        }

        public (IDbExecuteResult Result, PaginationResponse<T> Data) QueryPaged<T>(
            string sql,
            PaginationRequest pagination,
            Dictionary<string, object> parameters = null)
            where T : new()
        {
            try
            {
                // The returned request is used from here on, so the order check and the offset and
                // LIMIT values see the helper's values, not the caller's.
                pagination = PaginationHelper.ValidateAndFix(pagination); // 修正非法页码/条数
                // 排序字段校验（防止SQL注入）
                if (!IsSafeOrderBy(pagination.OrderBy))
                {
                    // The text must be a plain column list: u.name DESC, id passes, while name;
                    // DROP TABLE t or LOWER(name) fails. The exception is null because nothing was
                    // thrown.
                    return (DbExecuteResult.Fail("排序字段无效", null), new PaginationResponse<T>());
                }

                // 1. 查询总条数（使用子查询包裹原SQL）
                string countSql = $"SELECT COUNT(*) FROM ({sql}) AS TotalCountQuery";
                // Worked case: SELECT * FROM t WHERE x=@x becomes SELECT COUNT(*) FROM (SELECT *
                // FROM t WHERE x=@x) AS TotalCountQuery, and the same dictionary binds @x in both
                // statements. The caller's SQL must therefore be a single SELECT with no trailing
                // semicolon.
                var (countResult, totalCount) = ExecuteScalar<int>(countSql, parameters);

                if (!countResult.IsSuccess)
                {
                    return (countResult, new PaginationResponse<T>());
                }

                // 2. 查询当前页数据（SQLite LIMIT/OFFSET语法）
                int offset = (pagination.PageIndex - 1) * pagination.PageSize;
                // The offset skips earlier pages: PageIndex 3 with PageSize 20 gives offset 40, so
                // rows 41 to 60 come back. ORDER BY is appended after the caller's SQL, so that
                // SQL must not already end in ORDER BY or LIMIT when OrderBy is set.
                string pagedSql = $"{sql} " +
                    $"{(!string.IsNullOrEmpty(pagination.OrderBy) ? $"ORDER BY {pagination.OrderBy}" : "")} " +
                    $"LIMIT {pagination.PageSize} OFFSET {offset}";

                // The page runs as a second statement with the same parameters, and the total from
                // the first statement is reported as it is.
                var (dataResult, dataList) = QueryList<T>(pagedSql, parameters);

                if (!dataResult.IsSuccess)
                {
                    return (dataResult, new PaginationResponse<T>());
                }

                // 3. 组装分页响应
                var pagedResponse = new PaginationResponse<T>
                {
                    PageIndex = pagination.PageIndex,
                    PageSize = pagination.PageSize,
                    TotalCount = totalCount,
                    Data = dataList
                };

                _logger.Debug("SQL分页查询成功：页码{Page}，条数{Size}，总条数{Total}",
                    pagination.PageIndex, pagination.PageSize, totalCount);
                return (DbExecuteResult.Success("分页查询成功"), pagedResponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL分页查询失败：{Sql}", sql);
                return (DbExecuteResult.Fail("分页查询失败", ex), new PaginationResponse<T>());
            }
        }

        // 异步分页查询
        public async Task<(IDbExecuteResult Result, PaginationResponse<T> Data)> QueryPagedAsync<T>(
            string sql,
            PaginationRequest pagination,
            Dictionary<string, object> parameters = null)
            where T : new()
        {
            try
            {
                // Follows the same steps and rules as QueryPaged, with the count and page queries
                // awaited.
                pagination = PaginationHelper.ValidateAndFix(pagination); // 修正非法页码/条数
                // 排序字段校验（防止SQL注入）
                if (!IsSafeOrderBy(pagination.OrderBy))
                {
                    return (DbExecuteResult.Fail("排序字段无效", null), new PaginationResponse<T>());
                }

                // 1. 异步查询总条数
                string countSql = $"SELECT COUNT(*) FROM ({sql}) AS TotalCountQuery";
                var (countResult, totalCount) = await ExecuteScalarAsync<int>(countSql, parameters);
                if (!countResult.IsSuccess)
                {
                    return (countResult, new PaginationResponse<T>());
                }

                // 2. 异步查询当前页数据
                int offset = (pagination.PageIndex - 1) * pagination.PageSize;
                string pagedSql = $"{sql} " +
                    $"{(!string.IsNullOrEmpty(pagination.OrderBy) ? $"ORDER BY {pagination.OrderBy}" : "")} " +
                    $"LIMIT {pagination.PageSize} OFFSET {offset}";

                var (dataResult, dataList) = await QueryListAsync<T>(pagedSql, parameters);
                if (!dataResult.IsSuccess)
                {
                    return (dataResult, new PaginationResponse<T>());
                }

                // 3. 组装分页响应
                var pagedResponse = new PaginationResponse<T>
                {
                    PageIndex = pagination.PageIndex,
                    PageSize = pagination.PageSize,
                    TotalCount = totalCount,
                    Data = dataList
                };

                _logger.Debug("SQL异步分页查询成功：页码{Page}，条数{Size}，总条数{Total}",
                    pagination.PageIndex, pagination.PageSize, totalCount);
                return (DbExecuteResult.Success("异步分页查询成功"), pagedResponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SQL异步分页查询失败：{Sql}", sql);
                return (DbExecuteResult.Fail("异步分页查询失败", ex), new PaginationResponse<T>());
            }
        }

        #endregion

        #region 私有辅助方法

        /// <summary>
        /// Every statement passes through here, so each call shares the one connection and picks up
        /// an active transaction. The command timeout takes the configured value, in seconds.
        /// </summary>
        private SqliteCommand CreateCommand(string sql, Dictionary<string, object> parameters = null)
        {
            var cmd = new SqliteCommand(sql, GetValidConnection());
            cmd.CommandTimeout = _config.ConnectionTimeout;
            // A committed or rolled-back transaction no longer holds its connection.
            if (_activeTransaction?.Connection == cmd.Connection) cmd.Transaction = _activeTransaction;

            // 添加参数
            if (parameters != null && parameters.Count > 0)
            {
                // Dictionary keys may be given with or without the "@"; the prefix is added here
                // when missing, so the SQL must reference each one as @name.
                foreach (var (paramName, paramValue) in parameters)
                {
                    // A null dictionary value is bound as DBNull.Value, so the statement receives
                    // SQL NULL.
                    var dbValue = paramValue ?? DBNull.Value;
                    // A key that starts with another prefix still gets @ added; for example :id
                    // becomes @:id.
                    cmd.Parameters.AddWithValue(paramName.StartsWith("@") ? paramName : $"@{paramName}", dbValue);
                }
            }

            return cmd;
        }
        /// <summary>
        /// Writes at Debug level only when EnableSqlLogging is set. Each value is formatted with
        /// ToString, so a null value shows as key= and an empty dictionary logs as an empty string
        /// rather than the no-parameter label.
        /// </summary>
        private void LogSql(string sql, Dictionary<string, object> parameters = null)
        {
            if (!_config.EnableSqlLogging) return;

            var paramLog = parameters == null
                ? "无参数"
                : string.Join(", ", parameters.Select(kv => $"{kv.Key}={kv.Value}"));

            _logger.Debug("执行SQL：{Sql} | 参数：{Params}", sql, paramLog);
        }
        /// <summary>
        /// A null or empty OrderBy counts as valid because paging then appends no ORDER BY clause.
        /// </summary>
        private static bool IsSafeOrderBy(string orderBy)
        {
            return string.IsNullOrEmpty(orderBy) || SafeOrderByRegex.IsMatch(orderBy);
        }
        /// <summary>
        /// Builds one new T per row and fills each public instance property whose name matches a
        /// column. Properties with no matching column or with a NULL cell keep what new T() gave
        /// them, and extra columns are ignored.
        /// </summary>
        private List<T> MapDataTableToEntityList<T>(DataTable dt) where T : new()
        {
            var list = new List<T>();
            // The property list is read once per call rather than once per row.
            var properties = typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (DataRow row in dt.Rows)
            {
                var entity = new T();
                foreach (var prop in properties)
                {
                    if (dt.Columns.Contains(prop.Name) && row[prop.Name] != DBNull.Value)
                    {
                        // The Nullable wrapper is stripped because Convert.ChangeType cannot
                        // target Nullable<T> directly. Enums (stored as name or number) and Guids
                        // (stored as text) have no IConvertible path and are converted here.
                        var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        var cell = row[prop.Name];
                        // Worked cases: the text Active into an enum property parses by name, the
                        // long 2 becomes the member whose value is 2, and Guid text parses to a
                        // Guid. The long 1 into a bool becomes true through ChangeType. An unknown
                        // enum name throws and fails the whole query.
                        var value = type.IsEnum ? (cell is string name ? Enum.Parse(type, name) : Enum.ToObject(type, cell))
                            : type == typeof(Guid) ? Guid.Parse(cell.ToString())
                            : Convert.ChangeType(cell, type);
                        // SetValue throws for a property without a setter, which ends the whole
                        // query as Fail in the calling method.
                        prop.SetValue(entity, value);
                    }
                }
                list.Add(entity);
            }

            return list;
        }

        #endregion

        #region IDisposable 实现
        /// <summary>
        /// Closes and disposes the shared connection once; a repeated call returns immediately
        /// because of the flag.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            // 释放数据库连接（核心资源）
            if (_connection != null)
            {
                if (_connection.State == ConnectionState.Open)
                {
                    // Close runs only on an open connection, while Dispose runs in either state.
                    _connection.Close();
                    _logger.Debug("SQLite连接已关闭（Dispose）");
                }
                _connection.Dispose();
            }

            // 标记为已释放
            _isDisposed = true;
            _logger.Debug("SQLiteContext资源已释放");
        }
        #endregion
    }
}
