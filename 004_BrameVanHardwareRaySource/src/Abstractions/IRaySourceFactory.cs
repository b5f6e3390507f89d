using System.Collections.Generic;

namespace BrameVan.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X-Ray源工厂接口
    /// X-Ray source factory interface
    /// </summary>
    public interface IRaySourceFactory
    {
        /// <summary>
        /// 创建X-Ray源
        /// Create X-Ray source
        /// </summary>
        /// <param name="sourceType">X-Ray源类型 / X-Ray source type</param>
        /// <returns>X-Ray源实例 / X-Ray source instance</returns>
        IXRaySource CreateRaySource(string sourceType);

        /// <summary>
        /// 获取支持的X-Ray源类型列表
        /// Get supported X-Ray source types
        /// </summary>
        /// <returns>类型列表 / List of types</returns>
        IEnumerable<string> GetSupportedSourceTypes();
    }
}
