using System;
using Prism.Events;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 状态更新事件
    /// Status updated event
    /// </summary>
    public class StatusUpdatedEvent : PubSubEvent<SystemStatusData>
    {
    }

    /// <summary>
    /// 系统状态数据
    /// System status data
    /// </summary>
    public class SystemStatusData
    {
        /// <summary>
        /// 设置电压值（kV）
        /// Set voltage value (kV)
        /// </summary>
        public float SetVoltage { get; set; }

        /// <summary>
        /// 实际电压值（kV）
        /// Actual voltage value (kV)
        /// </summary>
        public float ActualVoltage { get; set; }

        /// <summary>
        /// 设置电流值（μA）
        /// Set current value (μA)
        /// </summary>
        public float SetCurrent { get; set; }

        /// <summary>
        /// 实际电流值（μA）
        /// Actual current value (μA)
        /// </summary>
        public float ActualCurrent { get; set; }

        /// <summary>
        /// X-Ray是否已打开
        /// Whether X-Ray is turned on
        /// </summary>
        public bool IsXRayOn { get; set; }

        /// <summary>
        /// 预热状态
        /// Warm-up status
        /// </summary>
        public string WarmUpStatus { get; set; }

        /// <summary>
        /// 真空状态
        /// Vacuum status
        /// </summary>
        public string VacuumStatus { get; set; }

        /// <summary>
        /// 启动状态
        /// Start-up status
        /// </summary>
        public string StartUpStatus { get; set; }

        /// <summary>
        /// 自动中心化状态
        /// Auto-centering status
        /// </summary>
        public string AutoCenterStatus { get; set; }

        /// <summary>
        /// 灯丝调整状态
        /// Filament adjustment status
        /// </summary>
        public string FilamentAdjustStatus { get; set; }

        /// <summary>
        /// 是否有联锁激活
        /// Whether interlock is active
        /// </summary>
        public bool IsInterlockActive { get; set; }

        /// <summary>
        /// 看门狗状态
        /// Watchdog status
        /// </summary>
        public string WatchdogStatus { get; set; }

        /// <summary>
        /// 功率模式
        /// Power mode
        /// </summary>
        public string PowerMode { get; set; }

        /// <summary>
        /// TXI状态
        /// TXI status
        /// </summary>
        public string TxiStatus { get; set; }

        /// <summary>
        /// 时间戳
        /// Timestamp
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
