namespace BrameVan.Common.Database.Models
{
    /// <summary>
    /// 数据库分页查询请求模型
    /// </summary>
    public class PaginationRequest
    {
        /// <summary>
        /// 页码（从 1 开始）
        /// </summary>
        public int PageIndex { get; set; } = 1;

        /// <summary>
        /// 每页记录数
        /// </summary>
        public int PageSize { get; set; } = 20;

        /// <summary>
        /// 排序字段
        /// </summary>
        public string OrderBy { get; set; } = string.Empty;
    }
}
