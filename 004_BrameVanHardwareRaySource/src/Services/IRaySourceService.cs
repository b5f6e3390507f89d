using System;
using System.Threading.Tasks;
using BrameVan.Hardware.RaySource.Abstractions;

namespace BrameVan.Hardware.RaySource.Services
{
    /// <summary>
    /// 射线源服务接口
    /// 负责射线源初始化、射线控制、参数设置及状态查询
    /// </summary>
    public interface IRaySourceService : IDisposable
    {
        /// <summary>
        /// 初始化射线源
        /// </summary>
        /// <param name="sourceType">射线源类型</param>
        /// <returns>操作结果</returns>
        Task<XRayResult> InitializeAsync(string sourceType);

        /// <summary>
        /// 开启射线源
        /// </summary>
        /// <returns>操作结果</returns>
        Task<XRayResult> TurnOnAsync();

        /// <summary>
        /// 关闭射线源（标准关闭流程）
        /// </summary>
        /// <returns>操作结果</returns>
        Task<XRayResult> TurnOffAsync();

        /// <summary>
        /// 紧急关闭射线源（跳过等待流程，强制关闭）
        /// </summary>
        /// <returns>操作结果</returns>
        Task<XRayResult> EmergencyShutdownAsync();

        /// <summary>
        /// 设置输出电压
        /// </summary>
        /// <param name="voltage">电压 (kV)</param>
        /// <returns>操作结果</returns>
        Task<XRayResult> SetVoltageAsync(float voltage);

        /// <summary>
        /// 设置输出电流
        /// </summary>
        /// <param name="current">电流 (μA)</param>
        /// <returns>操作结果</returns>
        Task<XRayResult> SetCurrentAsync(float current);

        /// <summary>
        /// 读取当前输出电压
        /// </summary>
        /// <returns>电压值 (kV)</returns>
        Task<XRayResult> ReadVoltageAsync();

        /// <summary>
        /// 读取当前输出电流
        /// </summary>
        /// <returns>电流值 (μA)</returns>
        Task<XRayResult> ReadCurrentAsync();

        /// <summary>
        /// 获取系统状态
        /// </summary>
        /// <returns>系统状态信息</returns>
        Task<XRayResult> ReadSystemStatusAsync();

        /// <summary>
        /// 检查系统错误
        /// </summary>
        /// <returns>错误信息列表</returns>
        Task<XRayResult> CheckErrorsAsync();

        /// <summary>
        /// 清除系统错误
        /// </summary>
        /// <returns>清除结果</returns>
        Task<XRayResult> ClearErrorsAsync();

        /// <summary>
        /// 当前射线源实例
        /// </summary>
        IXRaySource CurrentSource { get; }

        /// <summary>
        /// 射线源是否已初始化
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// 射线当前状态
        /// </summary>
        bool IsXRayOn { get; }
    }
}
