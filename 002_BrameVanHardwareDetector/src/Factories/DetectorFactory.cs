/*
 * Builds a detector for a configuration's type and registers that instance in the Unity container.
 * The instance is then returned inside a DetectorResult. Failures come back as results with a code
 * that tells them apart rather than as exceptions. Logging goes through an optional module-scoped
 * logger, and each call uses ?. so a null logger simply skips logging.
 */
using System;
using System.Collections.Generic;
using Prism.Events;
using Unity;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Abstractions.Events;
using BrameVan.Hardware.Detector.Config;
using BrameVan.Hardware.Detector.Implementations;
using ILoggerService = BrameVan.Common.Logging.Interfaces.ILoggerService;

namespace BrameVan.Hardware.Detector.Factories
{
    /// <summary>
    /// 探测器工厂实现
    /// </summary>
    public class DetectorFactory : IDetectorFactory
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IUnityContainer _container;
        private readonly ILoggerService _logger;

        /// <summary>
        /// 初始化探测器工厂
        /// </summary>
        /// <param name="eventAggregator">事件聚合器</param>
        /// <param name="container">Unity 容器</param>
        /// <param name="logger">日志服务（可选）</param>
        public DetectorFactory(IEventAggregator eventAggregator, IUnityContainer container, ILoggerService logger = null)
        {
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            // The logger is scoped to this module's name; when no logger is given, the field stays
            // null.
            _logger = logger?.ForModule(nameof(DetectorFactory));
        }

        /// <summary>
        /// 根据配置创建探测器
        /// </summary>
        /// <param name="config">探测器配置</param>
        /// <returns>探测器实例结果</returns>
        public DetectorResult<IAreaDetector> CreateDetector(DetectorConfig config)
        {
            if (config == null)
            {
                var error = "配置不能为空 | Configuration cannot be null";
                // This is logged with no exception object attached, since nothing was thrown.
                _logger?.Error(null, error);
                return DetectorResult<IAreaDetector>.Failure(error, null, -1);
            }

            try
            {
                _logger?.Info($"开始创建探测器，类型：{config.Type} | Starting to create detector, type: {config.Type}");

                // The type decides which exception is thrown, and the catch blocks turn that into
                // a code: Hamamatsu gives NotImplementedException (-2), and any type not listed
                // gives NotSupportedException (-3).
                IAreaDetector detector = config.Type switch
                {
                    DetectorType.Varex => CreateVarexDetector(config),
                    DetectorType.IRay => new IRayDetector(config as IRayDetectorConfig, _eventAggregator),
                    DetectorType.Hamamatsu => throw new NotImplementedException("Hamamatsu 探测器尚未实现 | Hamamatsu detector not implemented yet"),
                    _ => throw new NotSupportedException($"不支持的探测器类型：{config.Type} | Unsupported detector type: {config.Type}")
                };

                // 注册探测器实例到 Unity 容器（单例）
                _container.RegisterInstance(detector);
                // The instance was just registered under IAreaDetector with no name, so a later
                // successful CreateDetector call replaces the earlier registration.
                _logger?.Debug("探测器实例已注册到 Unity 容器 | Detector instance registered to Unity container");

                _logger?.Info($"探测器创建成功，类型：{config.Type} | Detector created successfully, type: {config.Type}");
                return DetectorResult<IAreaDetector>.Success(detector, "探测器创建成功 | Detector created successfully");
            }
            catch (NotImplementedException ex)
            {
                var error = "探测器类型尚未实现 | Detector type not implemented: " + ex.Message;
                _logger?.Warn(error);
                // Code -2 marks a type that is known but not built yet.
                return DetectorResult<IAreaDetector>.Failure(error, ex, -2);
            }
            catch (NotSupportedException ex)
            {
                // Code -3 marks a type that the switch does not list.
                var error = "不支持的探测器类型 | Unsupported detector type: " + ex.Message;
                _logger?.Error(ex, error);
                return DetectorResult<IAreaDetector>.Failure(error, ex, -3);
            }
            catch (Exception ex)
            {
                // Anything else gets code -1, including the ArgumentException from
                // CreateVarexDetector and exceptions from detector constructors.
                var error = "创建探测器失败 | Failed to create detector: " + ex.Message;
                _logger?.Error(ex, error);
                return DetectorResult<IAreaDetector>.Failure(error, ex, -1);
            }
        }

        /// <summary>
        /// 创建 Varex 探测器
        /// </summary>
        /// <param name="config">探测器配置</param>
        /// <returns>Varex 探测器实例</returns>
        private IAreaDetector CreateVarexDetector(DetectorConfig config)
        {
            // The config must be the Varex subclass, because only that class carries the binning,
            // gain, exposure and ROI settings.
            if (config is not VarexDetectorConfig varexConfig)
            {
                throw new ArgumentException("Varex 探测器需要 VarexDetectorConfig | Varex detector requires VarexDetectorConfig");
            }

            _logger?.Debug($"创建 Varex 探测器实例，Binning 模式：{varexConfig.BinningMode}，增益模式：{varexConfig.GainMode} | Creating Varex detector instance, Binning mode: {varexConfig.BinningMode}, Gain mode: {varexConfig.GainMode}");

            // The factory's module-scoped logger is passed on, and it may be null.
            return new VarexDetector(varexConfig, _eventAggregator, _logger);
        }

        /// <summary>
        /// 获取支持的探测器类型列表
        /// </summary>
        /// <returns>支持的探测器类型集合</returns>
        public IEnumerable<DetectorType> GetSupportedTypes()
        {
            // This lists only the two types that the CreateDetector switch actually builds;
            // Hamamatsu is left out because that branch throws.
            return new[] { DetectorType.Varex, DetectorType.IRay };
        }
    }
}
