using System;
using System.Threading.Tasks;
using BrameVan.Hardware.RaySource.Abstractions;

namespace BrameVan.Hardware.RaySource.Services
{
    /// <summary>
    /// 射线源服务接口
    /// X-ray source service interface
    /// </summary>
    public partial interface IRaySourceService : IDisposable
    {
        /// <summary>
        /// 当前X-ray源
        /// Current X-ray source
        /// </summary>
        IXRaySource CurrentSource { get; }

        /// <summary>
        /// 是否已初始化
        /// Whether initialized
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// X-ray是否已打开
        /// Whether X-ray is turned on
        /// </summary>
        bool IsXRayOn { get; }

        /// <summary>
        /// 初始化X-ray服务
        /// Initialize X-ray service
        /// </summary>
        /// <param name="sourceType">X-ray源类型 / X-ray source type</param>
        /// <returns>初始化结果 / Initialization result</returns>
        Task<XRayResult> InitializeAsync(string sourceType);

        /// <summary>
        /// 打开X-ray
        /// Turn on X-ray
        /// </summary>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> TurnOnAsync();

        /// <summary>
        /// 关闭X-ray
        /// Turn off X-ray
        /// </summary>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> TurnOffAsync();

        /// <summary>
        /// 紧急关闭X-ray
        /// Emergency shutdown X-ray
        /// </summary>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> EmergencyShutdownAsync();

        /// <summary>
        /// 设置电压
        /// Set voltage
        /// </summary>
        /// <param name="voltage">电压值(kV) / Voltage value (kV)</param>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> SetVoltageAsync(float voltage);

        /// <summary>
        /// 设置电流
        /// Set current
        /// </summary>
        /// <param name="current">电流值(μA) / Current value (μA)</param>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> SetCurrentAsync(float current);

        /// <summary>
        /// 读取电压
        /// Read voltage
        /// </summary>
        /// <returns>读取结果 / Read result</returns>
        Task<XRayResult> ReadVoltageAsync();

        /// <summary>
        /// 读取电流
        /// Read current
        /// </summary>
        /// <returns>读取结果 / Read result</returns>
        Task<XRayResult> ReadCurrentAsync();

        /// <summary>
        /// 读取系统状态
        /// Read system status
        /// </summary>
        /// <returns>状态读取结果 / Status read result</returns>
        Task<XRayResult> ReadSystemStatusAsync();

        /// <summary>
        /// 检查错误
        /// Check errors
        /// </summary>
        /// <returns>错误检查结果 / Check error result</returns>
        Task<XRayResult> CheckErrorsAsync();

        /// <summary>
        /// 清除错误
        /// Clear errors
        /// </summary>
        /// <returns>操作结果 / Operation result</returns>
        Task<XRayResult> ClearErrorsAsync();

        /// <summary>
        /// 预热射线源（发送预热命令）
        /// Warm up the X-ray source (sends the warm-up command)
        /// </summary>
        /// <returns>操作结果 / Operation result</returns>
        XRayResult WarmUp();
    }
}
