using BrameVan.Common.Database.Models;

namespace BrameVan.Common.Database.Helpers
{
    /// <summary>
    /// SQLite 分页辅助类（纯静态方法，与 DbContext 解耦，无内部状态）
    /// 设计要点：统一分页入参，封装 SQLite 标准分页逻辑（LIMIT/OFFSET），
    /// 简化 DbContext.QueryPaged 分页实现，复用性强
    /// </summary>
    public static class PaginationHelper
    {
        /// <summary>
        /// 计算 SQLite 分页参数（LIMIT/OFFSET）
        /// </summary>
        /// <param name="pagination">统一分页请求</param>
        /// <returns>SQLite 分页参数（OFFSET 值）</returns>
        public static int CalculateOffset(PaginationRequest pagination)
        {
            // 修正非法入参（规范：降级处理，不崩溃）
            if (pagination.PageIndex < 1) pagination.PageIndex = 1;
            // This writes the corrected values back into the caller's request, unlike
            // ValidateAndFix, which builds a new object. PageSize is not capped here, so a size of
            // 5000 passes through. Example: page 3 with size 20 gives an offset of 40.
            if (pagination.PageSize < 1) pagination.PageSize = 20;

            // OFFSET = (页码-1) * 每页条数（页码从1开始，适配SQLite）
            return (pagination.PageIndex - 1) * pagination.PageSize;
        }

        /// <summary>
        /// 校验并修正分页入参（防止非法值导致查询异常）
        /// </summary>
        /// <param name="pagination">原始分页入参</param>
        /// <returns>修正后的有效分页入参</returns>
        public static PaginationRequest ValidateAndFix(PaginationRequest pagination)
        {
            // This returns a fresh request and leaves the input untouched. It clamps PageSize into
            // the range 1 to 1000 and turns a null OrderBy into an empty string. Example: page 0
            // with size 5000 becomes page 1 with size 1000.
            PaginationRequest paginationRequest = new PaginationRequest
            {
                PageIndex = pagination.PageIndex < 1 ? 1 : pagination.PageIndex,
                PageSize = pagination.PageSize < 1 ? 20 :
                           pagination.PageSize > 1000 ? 1000 : pagination.PageSize,
                OrderBy = pagination.OrderBy ?? string.Empty
            };

            return paginationRequest;
        }
    }
}
