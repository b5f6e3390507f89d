using System;
using System.Threading.Tasks;

namespace BrameVan.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X-Ray源接口
    /// X-Ray source interface
    /// </summary>
    public interface IXRaySource : IDisposable
    {
        /// <summary>
        /// 初始化X-Ray源
        /// Initialize X-Ray source
        /// </summary>
        /// <returns>初始化结果 / Initialization result</returns>
        Task<XRayResult> InitializeAsync();

        /// <summary>
        /// 打开X-Ray
        /// Turn on X-Ray
        /// </summary>
        /// <returns>打开结果 / Turn on result</returns>
        Task<XRayResult> TurnOnAsync();

        /// <summary>
        /// 关闭X-Ray
        /// Turn off X-Ray
        /// </summary>
        /// <returns>关闭结果 / Turn off result</returns>
        Task<XRayResult> TurnOffAsync();

        /// <summary>
        /// 完全关闭X-Ray系统
        /// Completely shut down X-Ray system
        /// </summary>
        /// <returns>关闭结果 / Shutdown result</returns>
        Task<XRayResult> CloseOffAsync();

        /// <summary>
        /// 设置电压
        /// Set voltage
        /// </summary>
        /// <param name="voltage">电压值(kV) / Voltage value (kV)</param>
        /// <returns>设置结果 / Set result</returns>
        Task<XRayResult> SetVoltageAsync(float voltage);

        /// <summary>
        /// 设置电流
        /// Set current
        /// </summary>
        /// <param name="current">电流值(μA) / Current value (μA)</param>
        /// <returns>设置结果 / Set result</returns>
        Task<XRayResult> SetCurrentAsync(float current);

        /// <summary>
        /// 设置焦点
        /// Set focus
        /// </summary>
        /// <param name="focus">焦点值 / Focus value</param>
        /// <returns>设置结果 / Set result</returns>
        Task<XRayResult> SetFocusAsync(float focus);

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
        /// 清除错误（写入错误确认变量）
        /// Clear errors (writes the error acknowledge variables)
        /// </summary>
        Task<XRayResult> ClearErrorsAsync();

        /// <summary>
        /// 发送预热命令
        /// Send the warm-up command
        /// </summary>
        XRayResult WarmUp();
    }
}
