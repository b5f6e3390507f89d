/*
 * Builds a PlcConfig from a configuration section and checks it before returning it. A bad IP,
 * port, rack, slot or timeout value throws PlcException. Blank or invalid read/write area values
 * are replaced with the class defaults, and a warning is logged. Any other failure while loading
 * is logged and wrapped in a PlcException, so load failures reach callers as that type.
 */
using Microsoft.Extensions.Configuration;
using System;
using BrameVan.Common.Logging.Interfaces;
using BrameVan.Hardware.PLC.Configs;
using BrameVan.Hardware.Plc.Exceptions;

namespace BrameVan.Hardware.PLC.Helpers
{
    public class ConfigLoader
    {
        private readonly ILoggerService _logger;

        public ConfigLoader(ILoggerService logger)
        {
            _logger = logger.ForModule(nameof(ConfigLoader));
        }

        public PlcConfig LoadFromConfiguration(
            IConfiguration configuration,
            string sectionName = "PlcConfig")
        {
            try
            {
                _logger.Info($"开始加载 PLC 配置，配置节: {sectionName}");

                var config = new PlcConfig();
                var section = configuration.GetSection(sectionName);

                // A missing section returns the defaults without running validation, instead of
                // failing.
                if (!section.Exists())
                {
                    _logger.Warn($"配置节 {sectionName} 不存在，使用默认配置");
                    return config;
                }

                // Bind copies only the keys present in the section onto the defaulted object, so
                // an absent key keeps its default. For example, a section with only IpAddress
                // still gets port 502.
                section.Bind(config);

                // 验证配置
                // Validate configuration
                ValidateConfig(config);

                _logger.Info($"成功加载 PLC 配置: {config.IpAddress}:{config.Port}, " +
                            $"Rack={config.Rack}, Slot={config.Slot}, 型号={config.PlcType}");

                return config;
            }
            catch (PlcException)
            {
                // Validation errors are rethrown as they are, so their specific message is not
                // wrapped in the generic load-failure exception.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"加载 PLC 配置失败: {ex.Message}");
                throw new PlcException("配置加载失败", ex);
            }
        }

        /// <summary>
        /// Hard failures are checked first. A config with both Port 0 and ReadLength -5 throws on
        /// the port before ReadLength would be reset to 100.
        /// </summary>
        private void ValidateConfig(PlcConfig config)
        {
            // 验证 IP 地址不为空
            // Validate IP address is not empty
            if (string.IsNullOrWhiteSpace(config.IpAddress))
            {
                throw new PlcException("PLC IP 地址不能为空");
            }

            // 验证端口范围 1-65535
            // Validate port range 1-65535
            if (config.Port < 1 || config.Port > 65535)
            {
                throw new PlcException($"PLC 端口号无效: {config.Port}，有效范围: 1-65535");
            }

            // 验证 Rack 范围 0-7
            // Validate Rack range 0-7
            if (config.Rack < 0 || config.Rack > 7)
            {
                throw new PlcException($"Rack 参数无效: {config.Rack}，有效范围: 0-7");
            }

            // 验证 Slot 范围 0-31
            // Validate Slot range 0-31
            if (config.Slot < 0 || config.Slot > 31)
            {
                throw new PlcException($"Slot 参数无效: {config.Slot}，有效范围: 0-31");
            }

            // 验证超时时间为正数
            // Validate timeout is positive number
            if (config.ConnectTimeoutMs <= 0)
            {
                throw new PlcException($"连接超时时间无效: {config.ConnectTimeoutMs}，必须大于 0");
            }

            if (config.ReadTimeoutMs <= 0)
            {
                throw new PlcException($"读取超时时间无效: {config.ReadTimeoutMs}，必须大于 0");
            }

            if (config.WriteTimeoutMs <= 0)
            {
                throw new PlcException($"写入超时时间无效: {config.WriteTimeoutMs}，必须大于 0");
            }

            // 验证读写区域参数
            // Validate read/write area parameters
            if (string.IsNullOrWhiteSpace(config.ReadDbBlock))
            {
                // From here on, bad values are corrected in place on the passed config and logged
                // as warnings, not thrown.
                _logger.Warn("ReadDbBlock 未配置，使用默认值: DB1");
                config.ReadDbBlock = "DB1";
            }

            if (string.IsNullOrWhiteSpace(config.WriteDbBlock))
            {
                _logger.Warn("WriteDbBlock 未配置，使用默认值: DB1");
                config.WriteDbBlock = "DB1";
            }

            if (config.ReadLength <= 0)
            {
                _logger.Warn($"ReadLength 无效: {config.ReadLength}，使用默认值: 100");
                config.ReadLength = 100;
            }

            if (config.ReadStartAddress < 0)
            {
                _logger.Warn($"ReadStartAddress 无效: {config.ReadStartAddress}，使用默认值: 0");
                config.ReadStartAddress = 0;
            }
        }
    }
}
