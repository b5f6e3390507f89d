using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrameVan.Common.Configs
{
    /// <summary>
    /// SQLite 专属配置项（轻量级嵌入式数据库适配，无硬编码、默认值完善）
    /// 设计要点：ADO.NET 标准解耦，仅封装 SQLite 核心配置；专属字段命名（Db* 前缀）
    /// 默认值匹配 SQLite 轻量级特性，适配本地嵌入式场景
    /// </summary>
    public class SqliteConfig
    {
        #region 核心配置项（SQLite 规范默认值，适配嵌入式场景）
        /// <summary>
        /// SQLite 数据库文件存储路径（含文件名，默认 AppData 目录，符合桌面程序规范）
        /// 默认值：%AppData%\Files\Data\BrameVan.db
        /// </summary>
        public string DbFilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            ,"Files","Data", "BrameVan.db"
        );

        /// <summary>
        /// SQLite 命令超时时间（秒，默认 30 秒）
        /// </summary>
        public int ConnectionTimeout { get; set; } = 30;

        /// <summary>
        /// 数据库文件不存在时是否自动创建（默认 true，简化部署流程，无需手动创建数据库文件）
        /// </summary>
        public bool CreateIfNotExists { get; set; } = true;

        /// <summary>
        /// 是否启用 WAL 模式（Write-Ahead Logging，默认 true）
        /// </summary>
        public bool EnableWalMode { get; set; } = true;

        /// <summary>
        /// 是否启用 SQL 执行日志（默认 false，SQLite 轻量场景禁用避免日志冗余）
        /// </summary>
        public bool EnableSqlLogging { get; set; } = false;
        #endregion

        #region 工厂方法
        /// <summary>
        /// 构建 SQLite 标准连接串（供 DbContext 调用，消费方只传本配置对象）
        /// 返回示例：Data Source=%AppData%\Files\Data\BrameVan.db;Cache=Default;Default Timeout=30
        /// </summary>
        public string GetConnectionString()
        {
            // ConnectionTimeout becomes the connection string's Default Timeout, which is the
            // command timeout in seconds. CreateIfNotExists picks the open mode; EnableWalMode is
            // not used when building this string.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = DbFilePath,     // 文件地址
                Cache      = SqliteCacheMode.Default,
                DefaultTimeout = ConnectionTimeout, // 连接串属性名：Default Timeout（命令超时）
                Mode = CreateIfNotExists ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            };
            return builder.ToString();
        }
        #endregion

    }
}
