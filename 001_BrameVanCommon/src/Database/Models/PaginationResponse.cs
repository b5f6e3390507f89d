using System;
using System.Collections.Generic;

namespace BrameVan.Common.Database.Models
{
    /// <summary>
    /// 数据库分页查询响应模型
    /// </summary>
    /// <typeparam name="T">数据项类型</typeparam>
    public class PaginationResponse<T>
    {
        /// <summary>
        /// 数据列表
        /// </summary>
        public List<T> Data { get; set; } = new List<T>();

        /// <summary>
        /// 当前页码
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// 每页记录数
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// 总记录数
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// 总页数（由 TotalCount 和 PageSize 计算得出）
        /// </summary>
        public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;

        /// <summary>
        /// 是否存在下一页
        /// </summary>
        public bool HasNextPage => PageIndex < TotalPages;
    }
}
