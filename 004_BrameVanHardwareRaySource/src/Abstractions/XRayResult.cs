using System;

namespace BrameVan.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X-Ray操作结果
    /// X-Ray operation result
    /// </summary>
    public class XRayResult
    {
        /// <summary>
        /// 操作是否成功
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 错误消息
        /// Error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 返回数据
        /// Return data
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 成功结果
        /// Success result
        /// </summary>
        /// <param name="data">返回数据 / Return data</param>
        /// <returns>XRay结果 / XRay result</returns>
        public static XRayResult Ok(object data = null) => new XRayResult { Success = true, Data = data };

        /// <summary>
        /// 失败结果
        /// Failure result
        /// </summary>
        /// <param name="message">错误消息 / Error message</param>
        /// <returns>XRay结果 / XRay result</returns>
        public static XRayResult Error(string message) => new XRayResult { Success = false, ErrorMessage = message };

        /// <summary>
        /// 获取浮点值
        /// Get float value
        /// </summary>
        /// <returns>浮点值 / Float value</returns>
        public float GetFloat() => Data != null ? Convert.ToSingle(Data) : 0f;

        /// <summary>
        /// 获取整数值
        /// Get integer value
        /// </summary>
        /// <returns>整数值 / Integer value</returns>
        public int GetInt() => Data != null ? Convert.ToInt32(Data) : 0;
    }
}
