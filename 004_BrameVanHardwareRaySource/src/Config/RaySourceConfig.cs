namespace BrameVan.Hardware.RaySource.Config
{
    /// <summary>
    /// 射线源配置类
    /// X-Ray source configuration class
    /// </summary>
    public class RaySourceConfig
    {
        /// <summary>
        /// PLC IP地址
        /// PLC IP address
        /// </summary>
        public string PlcIpAddress { get; set; } = "127.0.0.1";

        /// <summary>
        /// PLC端口
        /// PLC port
        /// </summary>
        public int PlcPort { get; set; } = 11160;

        /// <summary>
        /// PLC站号
        /// PLC station number
        /// </summary>
        public int StationNumber { get; set; } = 1;

        /// <summary>
        /// PLC CPU名称
        /// PLC CPU name
        /// </summary>
        public string CpuName { get; set; } = "X20CP1584";

        /// <summary>
        /// 连接超时时间（毫秒）
        /// Connection timeout in milliseconds
        /// </summary>
        public int ConnectionTimeout { get; set; } = 5000;

        /// <summary>
        /// 最小电压（kV）
        /// Minimum voltage in kV
        /// </summary>
        public float MinVoltage { get; set; } = 20.0f;

        /// <summary>
        /// 最大电压（kV）
        /// Maximum voltage in kV
        /// </summary>
        public float MaxVoltage { get; set; } = 225.0f;

        /// <summary>
        /// 最小电流（μA）
        /// Minimum current in microamperes
        /// </summary>
        public float MinCurrent { get; set; } = 10.0f;

        /// <summary>
        /// 最大电流（μA）
        /// Maximum current in microamperes
        /// </summary>
        public float MaxCurrent { get; set; } = 1000.0f;

        /// <summary>
        /// 射线源初始化超时时间（毫秒）
        /// X-Ray source initialization timeout in milliseconds
        /// </summary>
        public int InitializationTimeout { get; set; } = 30000;

        /// <summary>
        /// 预热操作超时时间（毫秒）
        /// Warm-up operation timeout in milliseconds
        /// </summary>
        public int WarmUpTimeout { get; set; } = 300000;

        /// <summary>
        /// 启动操作超时时间（毫秒）
        /// Start-up operation timeout in milliseconds
        /// </summary>
        public int StartUpTimeout { get; set; } = 180000;

        /// <summary>
        /// 自动中心化超时时间（毫秒）
        /// Auto-centering timeout in milliseconds
        /// </summary>
        public int AutoCenterTimeout { get; set; } = 120000;

        /// <summary>
        /// 灯丝调整超时时间（毫秒）
        /// Filament adjustment timeout in milliseconds
        /// </summary>
        public int FilamentAdjustTimeout { get; set; } = 120000;

        /// <summary>
        /// 通用操作超时时间（毫秒）
        /// General operation timeout in milliseconds
        /// </summary>
        public int GeneralOperationTimeout { get; set; } = 10000;

        /// <summary>
        /// 状态轮询间隔（毫秒）
        /// Status polling interval in milliseconds
        /// </summary>
        public int StatusPollingInterval { get; set; } = 500;

        /// <summary>
        /// 是否启用自动状态监控
        /// Whether to enable automatic status monitoring
        /// </summary>
        public bool EnableAutoStatusMonitoring { get; set; } = true;

        /// <summary>
        /// 验证配置的有效性
        /// Validate configuration validity
        /// </summary>
        /// <returns>验证结果 / Validation result</returns>
        public (bool IsValid, string ErrorMessage) Validate()
        {
            // Only checks non-blank; the format of the address is not checked here.
            if (string.IsNullOrWhiteSpace(PlcIpAddress))
                return (false, "PLC IP地址不能为空");

            // 0 and values above 65535 are rejected; the range 1 to 65535 is inclusive.
            if (PlcPort <= 0 || PlcPort > 65535)
                return (false, "PLC端口号必须在1-65535之间");

            // Equal limits are rejected, so the allowed band must have nonzero width; values are
            // not checked for being positive.
            if (MinVoltage >= MaxVoltage)
                return (false, "最小电压必须小于最大电压");

            // Same rule as voltage: for example, 10 and 10 fails, 10 and 1000 passes.
            if (MinCurrent >= MaxCurrent)
                return (false, "最小电流必须小于最大电流");

            // Only ConnectionTimeout is checked; the other timeouts and the polling interval may
            // be zero or negative and still validate.
            if (ConnectionTimeout <= 0)
                return (false, "连接超时时间必须大于0");

            // A null message goes with success; callers should test IsValid rather than the
            // message.
            return (true, null);
        }
    }
}
