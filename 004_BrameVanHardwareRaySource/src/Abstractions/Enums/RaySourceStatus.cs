namespace BrameVan.Hardware.RaySource.Abstractions.Enums
{
    /// <summary>
    /// 射线源状态枚举
    /// Ray source status enumeration
    /// </summary>
    public enum RaySourceStatus
    {
        /// <summary>
        /// 关闭
        /// Closed
        /// </summary>
        Closed = 0,

        /// <summary>
        /// 打开
        /// Opened
        /// </summary>
        Opened = 1,

        /// <summary>
        /// 预热中
        /// Warming up
        /// </summary>
        WarmUp = 2
    }
}
