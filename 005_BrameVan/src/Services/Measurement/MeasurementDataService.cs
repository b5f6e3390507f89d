/*
 * Writes and reads measurement results in the measurement_data table through IDbContext.
 * InitializeAsync must complete before any insert or query can find the table. Each database call
 * returns a result object. On failure the service logs it and throws InvalidOperationException
 * with the original exception inside. QueryAsync and GetStatisticsAsync both build their SQL
 * through BuildFilteredQuery, so the same recipe and time filters apply to both. Timestamps are
 * stored as round-trip "o" text, and the range filters compare that text.
 */
using System.Globalization;
using BrameVan.Common.Database.Interfaces;
using BrameVan.Models;

namespace BrameVan.Services.Measurement;

/// <summary>
/// 测量数据持久化服务实现。
/// 使用 IDbContext 操作本地 SQLite 数据库，管理 measurement_data 表。
/// </summary>
public class MeasurementDataService : IMeasurementDataService
{
    /// <summary>
    /// Each SQL call goes through this shared context.
    /// </summary>
    private readonly IDbContext _db;
    private readonly ILoggerService _logger;

    // ──────── SQL ────────

    private const string CreateTableSql = """

        CREATE TABLE IF NOT EXISTS measurement_data (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            recipe_name  TEXT    NOT NULL,
            step_index   INTEGER NOT NULL,
            timestamp    TEXT    NOT NULL,
            result_value REAL    NOT NULL,
            is_pass      INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS idx_measurement_recipe    ON measurement_data(recipe_name);
        CREATE INDEX IF NOT EXISTS idx_measurement_timestamp ON measurement_data(timestamp);
        """;

    /// <summary>
    /// The parameter names here must match the dictionary keys built in SaveMeasurementAsync.
    /// </summary>
    private const string InsertSql = """

        INSERT INTO measurement_data (recipe_name, step_index, timestamp, result_value, is_pass)
        VALUES (@recipe_name, @step_index, @timestamp, @result_value, @is_pass)
        """;

    /// <summary>
    /// 构造测量数据服务。
    /// </summary>
    /// <param name="db">数据库上下文（通过 DI 容器注入）</param>
    /// <param name="logger">日志服务</param>
    public MeasurementDataService(IDbContext db, ILoggerService logger)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(logger);

        _db = db;
        _logger = logger.ForModule<MeasurementDataService>();

        _logger.Info("MeasurementDataService 已初始化 | MeasurementDataService initialized");
    }

    /// <inheritdoc />
    public async Task InitializeAsync()
    {
        _logger.Info("正在初始化测量数据表 | Initializing measurement data table");

        // Both CREATE statements go in one call. IF NOT EXISTS makes repeated initialization
        // harmless.
        var result = await _db.ExecuteNonQueryAsync(CreateTableSql).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            _logger.Error(result.Exception, "初始化测量数据表失败 | Failed to initialize measurement data table: {Message}", result.Message);
            throw new InvalidOperationException(
                $"初始化测量数据表失败 | Failed to initialize measurement data table: {result.Message}",
                result.Exception);
        }

        _logger.Info("测量数据表初始化完成 | Measurement data table initialized");
    }

    /// <inheritdoc />
    public async Task SaveMeasurementAsync(MeasurementRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // is_pass is stored as 1 or 0 because the column is INTEGER. The "o" format keeps full
        // precision plus a Kind marker: "Z" for UTC, an offset for Local, and nothing for
        // Unspecified. Mixing kinds makes the text comparisons in BuildFilteredQuery compare
        // strings, not instants.
        var parameters = new Dictionary<string, object?>
        {
            ["@recipe_name"] = record.RecipeName,
            ["@step_index"] = record.StepIndex,
            ["@timestamp"] = record.Timestamp.ToString("o"),
            ["@result_value"] = record.ResultValue,
            ["@is_pass"] = record.IsPass ? 1 : 0
        };

        // A failed insert is logged and rethrown as InvalidOperationException, so the caller never
        // sees a silent loss.
        var result = await _db.ExecuteNonQueryAsync(InsertSql, parameters).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            _logger.Error(result.Exception, "保存测量记录失败 | Failed to save measurement record: {Message}", result.Message);
            throw new InvalidOperationException(
                $"保存测量记录失败 | Failed to save measurement record: {result.Message}",
                result.Exception);
        }

        _logger.Debug(
            "已保存测量记录 | Saved measurement record: Recipe={RecipeName}, Step={StepIndex}, IsPass={IsPass}",
            record.RecipeName, record.StepIndex, record.IsPass);
    }

    /// <summary>用于 Dapper 映射的内部行模型（SQLite 无 bool 类型）。</summary>
    internal class MeasurementDataRow
    {
        /// <summary>
        /// Property names match the selected column names exactly, because rows are filled by name.
        /// </summary>
        public long id { get; set; }
        public string recipe_name { get; set; } = string.Empty;
        public int step_index { get; set; }
        public string timestamp { get; set; } = string.Empty;
        public double result_value { get; set; }
        public int is_pass { get; set; }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MeasurementRecord>> QueryAsync(string? recipeName, DateTime? from, DateTime? to)
    {
        // The sort runs on the stored timestamp text, in ascending order.
        var (sql, parameters) = BuildFilteredQuery(
            "SELECT id, recipe_name, step_index, timestamp, result_value, is_pass FROM measurement_data",
            recipeName, from, to, orderBy: "ORDER BY timestamp ASC");

        var (result, data) = await _db.QueryListAsync<MeasurementDataRow>(sql, parameters).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            _logger.Error(result.Exception, "查询测量记录失败 | Failed to query measurement records: {Message}", result.Message);
            throw new InvalidOperationException(
                $"查询测量记录失败 | Failed to query measurement records: {result.Message}",
                result.Exception);
        }

        // 将数据库行转换为领域模型
        var records = new List<MeasurementRecord>(data.Count);
        // Each row is mapped through MapRow, which restores the DateTime and the bool.
        foreach (var row in data)
        {
            records.Add(MapRow(row));
        }

        _logger.Debug("查询到 {Count} 条测量记录 | Queried {Count} measurement records", records.Count);

        // Returned read-only, so callers cannot change the list.
        return records.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<MeasurementStatistics> GetStatisticsAsync(string? recipeName, DateTime? from, DateTime? to)
    {
        // One aggregate query counts all matching rows and sums passes. No rows are loaded just to
        // count them.
        var (sql, parameters) = BuildFilteredQuery(
            "SELECT COUNT(*) AS total_count, SUM(CASE WHEN is_pass = 1 THEN 1 ELSE 0 END) AS pass_count FROM measurement_data",
            recipeName, from, to);

        var (result, data) = await _db.QueryListAsync<StatisticsRow>(sql, parameters).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            _logger.Error(result.Exception, "获取测量统计失败 | Failed to get measurement statistics: {Message}", result.Message);
            throw new InvalidOperationException(
                $"获取测量统计失败 | Failed to get measurement statistics: {result.Message}",
                result.Exception);
        }

        // An aggregate query without GROUP BY yields one row. This branch is reached only when the
        // context returns none, and it then reports all zeros.
        if (data.Count == 0)
            return new MeasurementStatistics(0, 0, 0, 0.0);

        var row = data[0];
        var total = row.total_count;
        var pass = row.pass_count;
        // Every row is either pass or fail, so fail = total - pass.
        var fail = total - pass;
        // Example: 7 passes out of 8 gives 0.875. A total of 0 gives 0.0 instead of the NaN that
        // 0.0 / 0 would produce.
        var passRate = total > 0 ? (double)pass / total : 0.0;

        _logger.Debug(
            "统计结果 | Statistics: Total={Total}, Pass={Pass}, Fail={Fail}, PassRate={PassRate:P2}",
            total, pass, fail, passRate);

        return new MeasurementStatistics(total, pass, fail, passRate);
    }

    /// <summary>用于 Dapper 映射的统计行模型。</summary>
    internal class StatisticsRow
    {
        public int total_count { get; set; }
        public int pass_count { get; set; }
    }

    /// <summary>
    /// 构建带可选过滤条件的 SQL 查询。
    /// </summary>
    private static (string Sql, Dictionary<string, object?>? Parameters) BuildFilteredQuery(
        string selectClause, string? recipeName, DateTime? from, DateTime? to, string? orderBy = null)
    {
        // The parameters stay null when no filter applies, so the query then runs without
        // parameters.
        var whereClauses = new List<string>();
        Dictionary<string, object?>? parameters = null;

        // A null or whitespace-only recipe name means no recipe filter.
        if (!string.IsNullOrWhiteSpace(recipeName))
        {
            whereClauses.Add("recipe_name = @recipe_name");
            parameters ??= new Dictionary<string, object?>();
            parameters["@recipe_name"] = recipeName;
        }

        if (from.HasValue)
        {
            // Both bounds are inclusive, and they compare the stored "o" text with the bound's "o"
            // text.
            whereClauses.Add("timestamp >= @from");
            parameters ??= new Dictionary<string, object?>();
            parameters["@from"] = from.Value.ToString("o");
        }

        if (to.HasValue)
        {
            whereClauses.Add("timestamp <= @to");
            parameters ??= new Dictionary<string, object?>();
            parameters["@to"] = to.Value.ToString("o");
        }

        var sql = selectClause;
        if (whereClauses.Count > 0)
        {
            // The filters are joined with AND, so a row must meet every supplied condition.
            sql += " WHERE " + string.Join(" AND ", whereClauses);
        }

        // ORDER BY goes after WHERE. GetStatisticsAsync passes none.
        if (!string.IsNullOrEmpty(orderBy))
        {
            sql += " " + orderBy;
        }

        return (sql, parameters);
    }

    /// <summary>
    /// 将数据库行映射为领域模型。
    /// SQLite 无 bool 类型，使用整数映射。
    /// </summary>
    private static MeasurementRecord MapRow(MeasurementDataRow row)
    {
        // RoundtripKind restores Kind from the stored text, so "Z" comes back as Utc. Malformed
        // timestamp text throws from DateTime.Parse without being wrapped. Any nonzero is_pass
        // reads as true.
        return new MeasurementRecord
        {
            Id = row.id,
            RecipeName = row.recipe_name,
            StepIndex = row.step_index,
            Timestamp = DateTime.Parse(row.timestamp, null, DateTimeStyles.RoundtripKind),
            ResultValue = row.result_value,
            IsPass = row.is_pass != 0
        };
    }
}
