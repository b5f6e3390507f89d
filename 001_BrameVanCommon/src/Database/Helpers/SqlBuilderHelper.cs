/*
 * Builds SQL text for INSERT, UPDATE, DELETE and SELECT from a table name and lists of column
 * names. Each column c becomes a placeholder @c, so callers must pass parameter dictionaries keyed
 * by the same column names. Table and column names are copied into the text as given. The methods
 * only return strings: they open no connection and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrameVan.Common.Database.Models;

namespace BrameVan.Common.Database.Helpers
{
    /// <summary>
    /// SQL语句构建辅助类（纯静态方法，无内部状态）
    /// 设计要点：封装增删改查SQL模板构建逻辑，
    /// 简化DbContext中SQL拼接实现，复用性强，无参数写死
    /// </summary>
    public static class SqlBuilderHelper
    {
        /// <summary>
        /// 构建 INSERT SQL 模板（自动匹配表列，预留参数占位符）
        /// </summary>
        /// <param name="tableName">表名（非空，SQLite 表名规范）</param>
        /// <param name="columns">插入字段集合（非空，表内存在的列）</param>
        /// <returns>SQL 插入模板（参数使用@前缀，适配 SQLite 参数化查询）</returns>
        /// <exception cref="ArgumentNullException">入参为空抛出</exception>
        public static string BuildInsertSql(string tableName, IEnumerable<string> columns)
        {
            #region 入参校验
            // A null or empty table name raises ArgumentNullException before any column list is
            // read.
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));
            // The columns are turned into a list once, so the count check and both joins below see
            // the same items; a null sequence throws here.
            var columnList = columns?.ToList() ?? throw new ArgumentNullException(nameof(columns));
            #endregion

            #region 判断
            // An empty list would produce INSERT INTO t () VALUES (), so it is rejected with
            // ArgumentException.
            if (columnList.Count == 0)
                throw new ArgumentException("列名集合不能为空");
            #endregion

            #region 赋值
            var columnsStr = string.Join(", ", columnList); // 字段拼接
            var parametersStr = string.Join(", ", columnList.Select(c => "@" + c)); // 参数拼接

            // Example: table Users with columns Id, Name gives INSERT INTO Users (Id, Name) VALUES
            // (@Id, @Name).
            var sql = $"INSERT INTO {tableName} ({columnsStr}) VALUES ({parametersStr})"; // 动态拼接SQL模板
            return sql;
            #endregion
        }

        /// <summary>
        /// 构建 UPDATE SQL 模板（自动匹配表列，预留参数占位符）
        /// </summary>
        /// <param name="tableName">表名（非空）</param>
        /// <param name="updateColumns">更新字段集合（非空，表内存在的列）</param>
        /// <param name="whereColumns">更新条件字段集合（非空，表内存在的列）</param>
        /// <returns>SQL 更新模板（参数使用@前缀，适配 SQLite 参数化查询）</returns>
        /// <exception cref="ArgumentNullException">入参为空抛出</exception>
        public static string BuildUpdateSql(string tableName, IEnumerable<string> updateColumns, IEnumerable<string> whereColumns)
        {
            #region 入参校验
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));
            // Each sequence is copied to a list once, so its null check, count check and join all
            // work on the same items.
            var updateColumnList = updateColumns?.ToList() ?? throw new ArgumentNullException(nameof(updateColumns));
            var whereColumnList = whereColumns?.ToList() ?? throw new ArgumentNullException(nameof(whereColumns));
            #endregion

            #region 判断
            if (updateColumnList.Count == 0)
                throw new ArgumentException("更新列名集合不能为空");

            // Because at least one condition column is required, the statement always carries a
            // WHERE clause.
            if (whereColumnList.Count == 0)
                throw new ArgumentException("条件列名集合不能为空");
            #endregion

            #region 赋值
            // 拼接更新字段（SQLite 更新语法：字段=@参数）
            var updateStr = string.Join(", ", updateColumnList.Select(c => $"{c}=@{c}"));
            // 拼接条件字段（多个条件用 AND 连接，防止 WHERE 全表更新）
            var whereStr = string.Join(" AND ", whereColumnList.Select(c => $"{c}=@{c}"));

            // 动态拼接 SQL 模板（SQLite 更新语句格式）
            var sql = $"UPDATE {tableName} SET {updateStr} WHERE {whereStr}";
            // Example: Users, update Name, where Id gives UPDATE Users SET Name=@Name WHERE
            // Id=@Id. A column named in both lists uses the same @ parameter in SET and in WHERE.
            return sql;
            #endregion
        }

        /// <summary>
        /// 构建 DELETE SQL 模板（自动匹配表列，预留参数占位符）
        /// </summary>
        /// <param name="tableName">表名（非空）</param>
        /// <param name="whereColumns">删除条件字段集合（非空，表内存在的列）</param>
        /// <returns>SQL 删除模板（参数使用@前缀，适配 SQLite 参数化查询）</returns>
        /// <exception cref="ArgumentNullException">入参为空抛出（防止全表删除）</exception>
        public static string BuildDeleteSql(string tableName, IEnumerable<string> whereColumns)
        {
            #region 入参校验
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));
            var whereColumnList = whereColumns?.ToList() ?? throw new ArgumentNullException(nameof(whereColumns));
            #endregion

            #region 判断
            // With no condition the statement would delete every row, so an empty list is
            // rejected.
            if (whereColumnList.Count == 0)
                throw new ArgumentException("条件列名集合不能为空");
            #endregion

            #region 赋值
            // 拼接删除条件（多个条件用 AND 连接）
            var whereStr = string.Join(" AND ", whereColumnList.Select(c => $"{c}=@{c}"));
            // 动态拼接 SQLite 删除模板
            var sql = $"DELETE FROM {tableName} WHERE {whereStr}";
            // Example: Users with Id and Tenant gives DELETE FROM Users WHERE Id=@Id AND
            // Tenant=@Tenant.
            return sql;
            #endregion
        }

        /// <summary>
        /// 构建 SELECT SQL 模板（自动匹配表列，预留参数占位符）
        /// </summary>
        /// <param name="tableName">表名（非空）</param>
        /// <param name="columns">查询字段集合（非空，空集合表示全部字段）</param>
        /// <param name="whereColumns">查询条件字段集合（可为空）</param>
        /// <param name="orderBy">排序字段（可为空）</param>
        /// <returns>SQL 查询模板（参数使用@前缀，适配 SQLite 参数化查询）</returns>
        public static string BuildSelectSql(string tableName, IEnumerable<string> columns, 
            IEnumerable<string>? whereColumns = null, string orderBy = "")
        {
            #region 入参校验
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));
            // ToList makes a new list, so adding * below does not change the caller's collection.
            var columnList = columns?.ToList() ?? throw new ArgumentNullException(nameof(columns));
            if (columnList.Count == 0)
                columnList.Add("*"); // 默认查询全部字段（SQLite 规范）
            #endregion

            #region 判断 + 赋值
            // 拼接查询字段（逗号分隔，SQLite 字段查询规范）
            var columnsStr = string.Join(", ", columnList);
            // 动态拼接 SQLite 查询模板
            var sqlBuilder = new System.Text.StringBuilder("SELECT " + columnsStr + " FROM " + tableName);

            // 条件为空表示查询全部数据（SQLite 规范）
            if (whereColumns != null && whereColumns.Any())
            {
                // 拼接条件字段（多个条件用 AND 连接）
                var whereStr = string.Join(" AND ", whereColumns.Select(c => $"{c}=@{c}"));
                sqlBuilder.Append($" WHERE {whereStr}");
            }

            // orderBy is appended word for word, so it can hold several columns and directions.
            if (!string.IsNullOrEmpty(orderBy))
            {
                sqlBuilder.Append($" ORDER BY {orderBy}");
            }

            // Example: Users, no columns, where Id, orderBy Name DESC gives SELECT * FROM Users
            // WHERE Id=@Id ORDER BY Name DESC.
            return sqlBuilder.ToString();
            #endregion
        }
    }
}
