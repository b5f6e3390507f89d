/*
 * Builds and combines the name-to-value dictionaries that the database context methods take as
 * query parameters. CreateParameters turns tuples into one dictionary. MergeParameters folds
 * several dictionaries into one, and the earliest dictionary wins when a key is shared.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using BrameVan.Common.Database.Models;

namespace BrameVan.Common.Database.Helpers
{
    /// <summary>
    /// SQLite 参数化查询辅助类（防 SQL 注入 + 类型安全 ）
    /// 设计要点：SOLID单一职责，内聚DbContext.QueryList/ExecuteNonQuery
    /// 的通用参数构建逻辑，简化上层调用
    /// </summary>
    public static class SqliteParameterHelper
    {
        /// <summary>
        /// 构建键值对参数字典
        /// </summary>
        /// <param name="keyValues">参数键值对</param>
        /// <returns>构建后的参数字典</returns>
        public static Dictionary<string, object> CreateParameters(params (string Key, object Value)[] keyValues)
        {
            var parameters = new Dictionary<string, object>();
            foreach (var (key, value) in keyValues)
            {
                // Dictionary.Add throws ArgumentException on a repeated key, so duplicate tuples
                // fail here instead of overwriting each other.
                parameters.Add(key, value);
            }
            return parameters;
        }

        /// <summary>
        /// 合并多个参数字典（用于批量参数传递，无重复键冲突）
        /// </summary>
        /// <param name="paramLists">多个参数字典</param>
        /// <returns>合并后的参数字典（遇相同键保留第一个）</returns>
        public static Dictionary<string, object> MergeParameters(params Dictionary<string, object>[] paramLists)
        {
            var mergedParams = new Dictionary<string, object>();
            foreach (var paramList in paramLists)
            {
                foreach (var (key, value) in paramList)
                {
                    // Dictionaries are scanned in argument order. If @Id appears in both the first
                    // and the second, the first value is kept.
                    if (!mergedParams.ContainsKey(key))
                    {
                        mergedParams.Add(key, value); // 重复键直接跳过
                    }
                }
            }
            return mergedParams;
        }
    }
}
