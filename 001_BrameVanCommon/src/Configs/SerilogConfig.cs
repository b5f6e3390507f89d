using System;
using System.IO;

namespace BrameVan.Common.Configs
{
    /// <summary>
    /// Serilog 日志配置项（无硬编码，可外部调整）
    /// 设计要点：单一配置类，包含所有日志核心配置，无冗余；
    /// 结构简洁，仅封装日志初始化所需的核心字段
    /// </summary>
    public class SerilogConfig
    {
        /// <summary>
        /// 日志存储路径
        /// 默认值：%AppData%\Files\Logs
        /// </summary>
        public string LogPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
             "Files", "Logs"
        );

        /// <summary>
        /// 日志最低输出等级（Info/Debug/Warn/Error/Fatal）
        /// 默认值：Info
        /// </summary>
        public string MinimumLevel { get; set; } = "Info";

        /// <summary>
        /// 是否启用控制台输出
        /// 默认值：true
        /// </summary>
        public bool EnableConsole { get; set; } = true;

        /// <summary>
        /// 滚动策略（Day：按天滚动；Hour：按小时滚动）
        /// 默认值：Day
        /// </summary>
        public string RollingInterval { get; set; } = "Day";

        /// <summary>
        /// 单个日志文件大小上限（MB，超过则创建新文件）
        /// 默认值：100
        /// </summary>
        public long FileSizeLimitMB { get; set; } = 100;

        /// <summary>
        /// 保留日志文件数量（超过则删除最旧文件，防止磁盘膨胀）
        /// 默认值：30
        /// </summary>
        public int RetainedFileCountLimit { get; set; } = 30;
    }
}
