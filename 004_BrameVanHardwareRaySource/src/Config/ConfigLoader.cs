/*
 * Reads the "RaySource:" settings into a RaySourceConfig and writes them back to a .config file's
 * appSettings. LoadConfig starts from the config object's own default property values. It then
 * overlays each key found either in a given file, when that file exists, or in the application's
 * own appSettings. A key that is missing or fails to parse keeps its default. SaveConfig writes
 * every property as a string into the mapped file, and SaveConfigToAppSettings points it at the
 * application's own config file and then refreshes the cached section. Loading swallows errors,
 * while saving rethrows them wrapped.
 */
using System;
using System.Configuration;
using System.IO;

namespace BrameVan.Hardware.RaySource.Config
{
    /// <summary>
    /// 配置加载器
    /// Configuration loader
    /// </summary>
    public class ConfigLoader
    {
        private const string CONFIG_SECTION = "RaySource";

        /// <summary>
        /// 加载XRay配置
        /// Load XRay configuration
        /// </summary>
        /// <param name="configFilePath">配置文件路径 / Configuration file path</param>
        /// <returns>XRay配置 / XRay configuration</returns>
        public static RaySourceConfig LoadConfig(string configFilePath = null)
        {
            // The new object already holds every default, because the loaders only overwrite a
            // property when its key yields a usable value.
            var config = new RaySourceConfig();

            // If something throws after the loading has begun, it is only logged. Properties
            // assigned before the exception keep their loaded values and the rest keep their
            // defaults.
            try
            {
                // A null, empty or nonexistent path does not fail. For example, passing
                // "missing.config" silently reads the application's default appSettings instead.
                if (!string.IsNullOrEmpty(configFilePath) && File.Exists(configFilePath))
                {
                    // 从指定配置文件加载 / Load from specified configuration file
                    var configMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                    // ConfigurationUserLevel.None opens the file as a plain exe configuration,
                    // with no per-user files merged in.
                    var configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

                    // Only the appSettings collection of the mapped file is read, and no other
                    // sections.
                    LoadFromConfiguration(config, configuration.AppSettings.Settings);
                }
                else
                {
                    // 从默认配置加载 / Load from default configuration
                    LoadFromAppSettings(config);
                }
            }
            catch (Exception ex)
            {
                // 加载失败时使用默认配置 / Use default configuration when loading fails
                Console.WriteLine($"[配置加载警告 | Config Load Warning] 使用默认配置: {ex.Message}");
            }

            // The result is never null and this method never throws. Values are not range-checked
            // here, so callers should run RaySourceConfig.Validate. For example, MinVoltage 300
            // with MaxVoltage 225 loads without complaint.
            return config;
        }

        /// <summary>
        /// 从AppSettings加载配置
        /// Load configuration from AppSettings
        /// </summary>
        private static void LoadFromAppSettings(RaySourceConfig config)
        {
            // The string overloads fall back only when the key is absent, so a value that is
            // present is taken exactly as written.
            config.PlcIpAddress = GetAppSetting("RaySource:PlcIpAddress", config.PlcIpAddress);
            // The overload is chosen by the default's type. For an int, a value such as "abc" or
            // "11160.5" fails int.TryParse, and the port stays 11160.
            config.PlcPort = GetAppSetting("RaySource:PlcPort", config.PlcPort);
            config.StationNumber = GetAppSetting("RaySource:StationNumber", config.StationNumber);
            config.CpuName = GetAppSetting("RaySource:CpuName", config.CpuName);
            config.ConnectionTimeout = GetAppSetting("RaySource:ConnectionTimeout", config.ConnectionTimeout);

            // Floats are parsed with the current culture's number format. SaveConfig writes them
            // with the same culture, so values round-trip on the same machine.
            config.MinVoltage = GetAppSetting("RaySource:MinVoltage", config.MinVoltage);
            config.MaxVoltage = GetAppSetting("RaySource:MaxVoltage", config.MaxVoltage);
            config.MinCurrent = GetAppSetting("RaySource:MinCurrent", config.MinCurrent);
            config.MaxCurrent = GetAppSetting("RaySource:MaxCurrent", config.MaxCurrent);

            config.InitializationTimeout = GetAppSetting("RaySource:InitializationTimeout", config.InitializationTimeout);
            config.WarmUpTimeout = GetAppSetting("RaySource:WarmUpTimeout", config.WarmUpTimeout);
            config.StartUpTimeout = GetAppSetting("RaySource:StartUpTimeout", config.StartUpTimeout);
            config.AutoCenterTimeout = GetAppSetting("RaySource:AutoCenterTimeout", config.AutoCenterTimeout);
            config.FilamentAdjustTimeout = GetAppSetting("RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout);
            config.GeneralOperationTimeout = GetAppSetting("RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout);

            config.StatusPollingInterval = GetAppSetting("RaySource:StatusPollingInterval", config.StatusPollingInterval);
            // bool.TryParse accepts "True" or "false" in any letter case. A value such as "1" or
            // "yes" fails, so monitoring keeps its default of true.
            config.EnableAutoStatusMonitoring = GetAppSetting("RaySource:EnableAutoStatusMonitoring", config.EnableAutoStatusMonitoring);
        }

        /// <summary>
        /// 从配置集合加载配置
        /// Load configuration from configuration collection
        /// </summary>
        private static void LoadFromConfiguration(RaySourceConfig config, KeyValueConfigurationCollection settings)
        {
            // This mirrors LoadFromAppSettings key for key but reads from a mapped file's
            // collection. A new property needs its key added here, in LoadFromAppSettings and in
            // SaveConfig, or it will not round-trip.
            config.PlcIpAddress = GetSetting(settings, "RaySource:PlcIpAddress", config.PlcIpAddress);
            config.PlcPort = GetSetting(settings, "RaySource:PlcPort", config.PlcPort);
            config.StationNumber = GetSetting(settings, "RaySource:StationNumber", config.StationNumber);
            config.CpuName = GetSetting(settings, "RaySource:CpuName", config.CpuName);
            config.ConnectionTimeout = GetSetting(settings, "RaySource:ConnectionTimeout", config.ConnectionTimeout);

            config.MinVoltage = GetSetting(settings, "RaySource:MinVoltage", config.MinVoltage);
            config.MaxVoltage = GetSetting(settings, "RaySource:MaxVoltage", config.MaxVoltage);
            config.MinCurrent = GetSetting(settings, "RaySource:MinCurrent", config.MinCurrent);
            config.MaxCurrent = GetSetting(settings, "RaySource:MaxCurrent", config.MaxCurrent);

            config.InitializationTimeout = GetSetting(settings, "RaySource:InitializationTimeout", config.InitializationTimeout);
            config.WarmUpTimeout = GetSetting(settings, "RaySource:WarmUpTimeout", config.WarmUpTimeout);
            config.StartUpTimeout = GetSetting(settings, "RaySource:StartUpTimeout", config.StartUpTimeout);
            config.AutoCenterTimeout = GetSetting(settings, "RaySource:AutoCenterTimeout", config.AutoCenterTimeout);
            config.FilamentAdjustTimeout = GetSetting(settings, "RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout);
            config.GeneralOperationTimeout = GetSetting(settings, "RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout);

            config.StatusPollingInterval = GetSetting(settings, "RaySource:StatusPollingInterval", config.StatusPollingInterval);
            config.EnableAutoStatusMonitoring = GetSetting(settings, "RaySource:EnableAutoStatusMonitoring", config.EnableAutoStatusMonitoring);
        }

        /// <summary>
        /// 保存XRay配置到AppSettings
        /// Save XRay configuration to AppSettings
        /// </summary>
        /// <param name="config">配置对象 / Configuration object</param>
        public static void SaveConfigToAppSettings(RaySourceConfig config)
        {
            // The file ConfigurationManager.AppSettings reads (e.g. App.dll.config), so LoadConfig sees the save.
            var configFilePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            // The file is written first, so the refresh that follows reads the new contents.
            SaveConfig(config, configFilePath);
            // ConfigurationManager.AppSettings caches the section. Without this refresh,
            // LoadConfig would keep returning the old values for the rest of the process.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 保存XRay配置到XML文件
        /// Save XRay configuration to XML file
        /// </summary>
        /// <param name="config">配置对象 / Configuration object</param>
        /// <param name="configFilePath">配置文件路径 / Configuration file path</param>
        public static void SaveConfig(RaySourceConfig config, string configFilePath)
        {
            try
            {
                var configMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                // The same mapping as in LoadConfig, so a file saved here is read by LoadConfig
                // when it is given that path.
                var configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

                // Entries for other keys in this collection are left untouched. Only the
                // "RaySource:" keys below are added or overwritten.
                var settings = configuration.AppSettings.Settings;

                // 更新XRay配置 / Update RaySource configuration
                SetSetting(settings, "RaySource:PlcIpAddress", config.PlcIpAddress);
                // Numbers are written with ToString in the current culture, which matches the
                // culture-dependent TryParse used on load.
                SetSetting(settings, "RaySource:PlcPort", config.PlcPort.ToString());
                SetSetting(settings, "RaySource:StationNumber", config.StationNumber.ToString());
                SetSetting(settings, "RaySource:CpuName", config.CpuName);
                SetSetting(settings, "RaySource:ConnectionTimeout", config.ConnectionTimeout.ToString());

                SetSetting(settings, "RaySource:MinVoltage", config.MinVoltage.ToString());
                SetSetting(settings, "RaySource:MaxVoltage", config.MaxVoltage.ToString());
                SetSetting(settings, "RaySource:MinCurrent", config.MinCurrent.ToString());
                SetSetting(settings, "RaySource:MaxCurrent", config.MaxCurrent.ToString());

                SetSetting(settings, "RaySource:InitializationTimeout", config.InitializationTimeout.ToString());
                SetSetting(settings, "RaySource:WarmUpTimeout", config.WarmUpTimeout.ToString());
                SetSetting(settings, "RaySource:StartUpTimeout", config.StartUpTimeout.ToString());
                SetSetting(settings, "RaySource:AutoCenterTimeout", config.AutoCenterTimeout.ToString());
                SetSetting(settings, "RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout.ToString());
                SetSetting(settings, "RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout.ToString());

                SetSetting(settings, "RaySource:StatusPollingInterval", config.StatusPollingInterval.ToString());
                // bool.ToString writes "True" or "False", which bool.TryParse reads back.
                SetSetting(settings, "RaySource:EnableAutoStatusMonitoring", config.EnableAutoStatusMonitoring.ToString());

                // Modified mode saves only the changed settings to the file.
                configuration.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                // Unlike LoadConfig, a failure here reaches the caller as an
                // InvalidOperationException, with the original exception as the inner exception.
                throw new InvalidOperationException($"保存配置失败: {ex.Message}", ex);
            }
        }

        // 辅助方法 / Helper methods
        private static string GetAppSetting(string key, string defaultValue)
        {
            // The indexer returns null for a missing key, so the ?? picks the default only in that
            // case.
            return System.Configuration.ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        private static int GetAppSetting(string key, int defaultValue)
        {
            string value = System.Configuration.ConfigurationManager.AppSettings[key];
            // TryParse returns false for null, so a missing key and an unparsable value both yield
            // the default.
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        private static float GetAppSetting(string key, float defaultValue)
        {
            string value = System.Configuration.ConfigurationManager.AppSettings[key];
            // A present but unparsable value such as "high" keeps the default float rather than
            // throwing.
            return float.TryParse(value, out float result) ? result : defaultValue;
        }

        private static bool GetAppSetting(string key, bool defaultValue)
        {
            string value = System.Configuration.ConfigurationManager.AppSettings[key];
            // Same fallback rule as the int and float overloads: absent or invalid gives the
            // default.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        private static string GetSetting(KeyValueConfigurationCollection settings, string key, string defaultValue)
        {
            // The collection's indexer yields null for an absent key. The ?. avoids a
            // NullReferenceException and lets the default apply.
            return settings[key]?.Value ?? defaultValue;
        }

        private static int GetSetting(KeyValueConfigurationCollection settings, string key, int defaultValue)
        {
            string value = settings[key]?.Value;
            // Same parse-or-default rule as GetAppSetting, applied to a mapped file's entries.
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        private static float GetSetting(KeyValueConfigurationCollection settings, string key, float defaultValue)
        {
            string value = settings[key]?.Value;
            // The culture-dependent float parse matches the ToString used in SaveConfig.
            return float.TryParse(value, out float result) ? result : defaultValue;
        }

        private static bool GetSetting(KeyValueConfigurationCollection settings, string key, bool defaultValue)
        {
            string value = settings[key]?.Value;
            // A missing element and an invalid text both keep the default.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        private static void SetSetting(KeyValueConfigurationCollection settings, string key, string value)
        {
            // Updates the element in place when the key already exists, so each key appears once.
            // It is added only when absent.
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
        }
    }
}
