/*
 * Reads detector settings from the application's appSettings. The Detector:Type key picks a Varex
 * or IRay configuration object, and that object's own keys are filled in first. The shared IP,
 * port, save path and auto-save values are then set on it, and the whole object goes through
 * ValidateConfiguration before it is returned inside a DetectorResult. Every failure comes back as
 * a failure result with code -1 rather than as a thrown exception, and validation creates the save
 * directory when it does not exist.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Abstractions;

namespace BrameVan.Hardware.Detector.Config
{
    /// <summary>
    /// 配置加载器
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// 从 App.config 加载配置
        /// </summary>
        /// <returns>探测器配置结果</returns>
        public static DetectorResult<DetectorConfig> LoadConfiguration()
        {
            // The catch turns any exception into a code -1 failure, including the
            // NotSupportedException the type switch throws for an enum value other than Varex or
            // IRay.
            try
            {
                // 读取探测器类型
                var detectorTypeStr = ConfigurationManager.AppSettings["Detector:Type"];
                // A missing key and an empty value are treated the same way.
                if (string.IsNullOrEmpty(detectorTypeStr))
                {
                    return DetectorResult<DetectorConfig>.Failure(
                        "配置文件中未找到 Detector:Type | Detector:Type not found in configuration",
                        null,
                        -1);
                }

                // Parsing ignores case, so "varex" matches DetectorType.Varex. Enum.TryParse also
                // accepts a numeric string, and a number with no matching named value reaches the
                // switch default and throws.
                if (!Enum.TryParse<DetectorType>(detectorTypeStr, true, out var detectorType))
                {
                    return DetectorResult<DetectorConfig>.Failure(
                        $"无效的探测器类型：{detectorTypeStr} | Invalid detector type: {detectorTypeStr}",
                        null,
                        -1);
                }

                // 根据探测器类型加载相应的配置
                DetectorConfig config = detectorType switch
                {
                    DetectorType.Varex => LoadVarexConfiguration(),
                    DetectorType.IRay => LoadIRayConfiguration(),
                    _ => throw new NotSupportedException($"不支持的探测器类型：{detectorType} | Unsupported detector type: {detectorType}")
                };

                // 设置探测器类型
                config.Type = detectorType;

                // 加载通用配置
                config.IP = ConfigurationManager.AppSettings["Detector:IP"] ?? "127.0.0.1";
                // A missing or non-numeric port falls back to 5000. A number that parses but is
                // out of range, such as 70000, is kept here and rejected later by validation.
                config.Port = int.TryParse(ConfigurationManager.AppSettings["Detector:Port"], out var port) ? port : 5000;
                // The ?? default applies only when the key is absent. An empty value is kept and
                // then fails the blank-path check in validation.
                config.SavePath = ConfigurationManager.AppSettings["Detector:SavePath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
                // This is true only when the value parses as a boolean and is true; a missing or
                // unparsable value gives false.
                config.AutoSave = bool.TryParse(ConfigurationManager.AppSettings["Detector:AutoSave"], out var autoSave) && autoSave;

                // 验证配置
                var validationResult = ValidateConfiguration(config);
                // The validation message is passed on unchanged, with code -1.
                if (!validationResult.IsSuccess)
                {
                    // The config is not returned on failure; the value slot is null.
                    return DetectorResult<DetectorConfig>.Failure(validationResult.ErrorMessage, null, -1);
                }

                return DetectorResult<DetectorConfig>.Success(config, "配置加载成功 | Configuration loaded successfully");
            }
            catch (Exception ex)
            {
                return DetectorResult<DetectorConfig>.Failure(
                    $"加载配置异常 | Load configuration exception: {ex.Message}",
                    ex,
                    -1);
            }
        }

        /// <summary>
        /// 加载 Varex 探测器配置
        /// </summary>
        private static VarexDetectorConfig LoadVarexConfiguration()
        {
            // Every setting below is optional. A missing or unparsable value leaves the default
            // set by VarexDetectorConfig, such as Bin1x1, Low gain and exposure 100.
            var config = new VarexDetectorConfig();

            // Binning 模式
            var binningModeStr = ConfigurationManager.AppSettings["Detector:Varex:BinningMode"];
            // The enum name is matched without regard to case, so "bin1x1" is accepted.
            if (!string.IsNullOrEmpty(binningModeStr) && Enum.TryParse<BinningMode>(binningModeStr, true, out var binningMode))
            {
                config.BinningMode = binningMode;
            }

            // 增益模式
            var gainModeStr = ConfigurationManager.AppSettings["Detector:Varex:GainMode"];
            if (!string.IsNullOrEmpty(gainModeStr) && Enum.TryParse<GainMode>(gainModeStr, true, out var gainMode))
            {
                config.GainMode = gainMode;
            }

            // 曝光时间
            if (uint.TryParse(ConfigurationManager.AppSettings["Detector:Varex:ExposureTime"], out var exposureTime))
            {
                // uint parsing rejects negative or fractional text, so a value such as "-5" keeps
                // the default of 100.
                config.ExposureTime = exposureTime;
            }

            // ROI 设置
            if (uint.TryParse(ConfigurationManager.AppSettings["Detector:Varex:ROI_X"], out var roiX))
            {
                // Each ROI value is read separately, so any subset of them can be set; the unset
                // ones stay 0.
                config.RoiX = roiX;
            }

            if (uint.TryParse(ConfigurationManager.AppSettings["Detector:Varex:ROI_Y"], out var roiY))
            {
                config.RoiY = roiY;
            }

            if (uint.TryParse(ConfigurationManager.AppSettings["Detector:Varex:ROI_Width"], out var roiWidth))
            {
                config.RoiWidth = roiWidth;
            }

            if (uint.TryParse(ConfigurationManager.AppSettings["Detector:Varex:ROI_Height"], out var roiHeight))
            {
                config.RoiHeight = roiHeight;
            }

            return config;
        }

        /// <summary>
        /// 加载 IRay 探测器配置
        /// </summary>
        private static IRayDetectorConfig LoadIRayConfiguration()
        {
            // Missing or unparsable values keep the defaults of gain 1.0 and Continuous mode.
            // DefaultGain is parsed using the current culture's number format.
            var config = new IRayDetectorConfig();

            // 默认增益
            if (double.TryParse(ConfigurationManager.AppSettings["Detector:IRay:DefaultGain"], out var defaultGain))
            {
                config.DefaultGain = defaultGain;
            }

            // 采集模式
            var acquisitionModeStr = ConfigurationManager.AppSettings["Detector:IRay:AcquisitionMode"];
            if (!string.IsNullOrEmpty(acquisitionModeStr) && Enum.TryParse<AcquisitionMode>(acquisitionModeStr, true, out var acquisitionMode))
            {
                config.AcquisitionMode = acquisitionMode;
            }

            return config;
        }

        /// <summary>
        /// 验证配置
        /// </summary>
        private static DetectorResult ValidateConfiguration(DetectorConfig config)
        {
            // 验证 IP 地址
            if (!IPAddress.TryParse(config.IP, out _))
            {
                // The checks run in order, and the first one that fails is returned. Here the IP
                // must be a literal address, so a host name is rejected.
                return DetectorResult.Failure(
                    $"无效的 IP 地址：{config.IP} | Invalid IP address: {config.IP}",
                    null,
                    -1);
            }

            // 验证端口号
            if (config.Port < 1 || config.Port > 65535)
            {
                // Port 0 and anything above 65535 fail here, including a configured value that
                // parsed but is out of range.
                return DetectorResult.Failure(
                    $"无效的端口号：{config.Port}，必须在 1-65535 之间 | Invalid port: {config.Port}, must be between 1-65535",
                    null,
                    -1);
            }

            // 验证存储路径
            if (string.IsNullOrWhiteSpace(config.SavePath))
            {
                // A path made only of whitespace is rejected, as is an empty value from the config
                // file.
                return DetectorResult.Failure(
                    "存储路径不能为空 | Save path cannot be empty",
                    null,
                    -1);
            }

            // Validation creates the save directory if it is missing, so a successful load can
            // create it on disk.
            try
            {
                // 尝试创建目录（如果不存在）
                if (!Directory.Exists(config.SavePath))
                {
                    Directory.CreateDirectory(config.SavePath);
                }
            }
            catch (Exception ex)
            {
                // An error from Directory.Exists or CreateDirectory becomes a failure result; the
                // exception object itself is not attached.
                return DetectorResult.Failure(
                    $"无效的存储路径：{config.SavePath}，错误：{ex.Message} | Invalid save path: {config.SavePath}, error: {ex.Message}",
                    null,
                    -1);
            }

            return DetectorResult.Success("配置验证通过 | Configuration validation passed");
        }
    }
}
