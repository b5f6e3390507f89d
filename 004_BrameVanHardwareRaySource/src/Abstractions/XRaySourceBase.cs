using System;
using System.Threading.Tasks;

namespace BrameVan.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X-Ray源抽象基类
    /// X-Ray source abstract base class
    /// </summary>
    public abstract class XRaySourceBase : IXRaySource
    {
        /// <summary>
        /// 是否已释放
        /// Whether disposed
        /// </summary>
        protected bool _isDisposed = false;

        /// <summary>
        /// 是否已初始化
        /// Whether initialized
        /// </summary>
        protected bool _isInitialized = false;

        /// <summary>
        /// X-Ray源名称
        /// X-Ray source name
        /// </summary>
        public virtual string SourceName => "Generic X-Ray Source";

        /// <summary>
        /// 初始化X-Ray源
        /// Initialize X-Ray source
        /// </summary>
        /// <returns>初始化结果 / Initialization result</returns>
        public abstract Task<XRayResult> InitializeAsync();

        /// <summary>
        /// 打开X-Ray
        /// Turn on X-Ray
        /// </summary>
        /// <returns>打开结果 / Turn on result</returns>
        public abstract Task<XRayResult> TurnOnAsync();

        /// <summary>
        /// 关闭X-Ray
        /// Turn off X-Ray
        /// </summary>
        /// <returns>关闭结果 / Turn off result</returns>
        public abstract Task<XRayResult> TurnOffAsync();

        /// <summary>
        /// 完全关闭X-Ray系统
        /// Completely shut down X-Ray system
        /// </summary>
        /// <returns>关闭结果 / Shutdown result</returns>
        public abstract Task<XRayResult> CloseOffAsync();

        /// <summary>
        /// 设置电压
        /// Set voltage
        /// </summary>
        /// <param name="voltage">电压值(kV) / Voltage value (kV)</param>
        /// <returns>设置结果 / Set result</returns>
        public abstract Task<XRayResult> SetVoltageAsync(float voltage);

        /// <summary>
        /// 设置电流
        /// Set current
        /// </summary>
        /// <param name="current">电流值(μA) / Current value (μA)</param>
        /// <returns>设置结果 / Set result</returns>
        public abstract Task<XRayResult> SetCurrentAsync(float current);

        /// <summary>
        /// 设置焦点
        /// Set focus
        /// </summary>
        /// <param name="focus">焦点值 / Focus value</param>
        /// <returns>设置结果 / Set result</returns>
        public abstract Task<XRayResult> SetFocusAsync(float focus);

        /// <summary>
        /// 读取电压
        /// Read voltage
        /// </summary>
        /// <returns>读取结果 / Read result</returns>
        public abstract Task<XRayResult> ReadVoltageAsync();

        /// <summary>
        /// 读取电流
        /// Read current
        /// </summary>
        /// <returns>读取结果 / Read result</returns>
        public abstract Task<XRayResult> ReadCurrentAsync();

        /// <summary>
        /// 读取系统状态
        /// Read system status
        /// </summary>
        /// <returns>状态读取结果 / Status read result</returns>
        public abstract Task<XRayResult> ReadSystemStatusAsync();

        /// <summary>
        /// 检查错误
        /// Check errors
        /// </summary>
        /// <returns>错误检查结果 / Check error result</returns>
        public abstract Task<XRayResult> CheckErrorsAsync();

        public abstract Task<XRayResult> ClearErrorsAsync();

        public abstract XRayResult WarmUp();

        /// <summary>
        /// 释放资源
        /// Release resources
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize after a full dispose keeps the finalizer from running
            // Dispose(false) again later.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// Release resources
        /// </summary>
        /// <param name="disposing">是否释放托管资源 / Whether to release managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls so CloseOffAsync runs at most once.
            if (!_isDisposed)
            {
                // The finalizer passes false, so the device is never shut down from the finalizer
                // thread; only an explicit Dispose does that.
                if (disposing)
                {
                    // 释放托管资源 / Release managed resources
                    try
                    {
                        // Derived classes must set _isInitialized after a successful
                        // InitializeAsync, or disposal skips CloseOffAsync.
                        if (_isInitialized)
                        {
                            // Blocks the calling thread until CloseOffAsync completes;
                            // ConfigureAwait(false) keeps the continuation off a captured UI
                            // context, so a UI-thread Dispose is not waiting on itself.
                            CloseOffAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shutdown errors are only logged so that disposal still completes and
                        // _isDisposed is set.
                        Console.WriteLine($"[射线源关闭异常 | X-Ray Source Close Exception] {SourceName}: {ex.Message}");
                    }
                }
                // Set even when CloseOffAsync failed, so a failed shutdown is not retried by a
                // later Dispose.
                _isDisposed = true;
            }
        }

        /// <summary>
        /// 析构函数
        /// Finalizer
        /// </summary>
        ~XRaySourceBase()
        {
            // Passing false skips the device shutdown, so an undisposed source is left in whatever
            // state the device was in.
            Dispose(false);
        }
    }
}
