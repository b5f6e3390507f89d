/*
 * Builds a detector from a configuration and returns it wrapped in a DetectorResult, which carries
 * either the detector or an error. Also lists the detector types it can build.
 */
using System.Collections.Generic;
using BrameVan.Hardware.Detector.Abstractions;
using BrameVan.Hardware.Detector.Abstractions.Enums;
using BrameVan.Hardware.Detector.Config;

namespace BrameVan.Hardware.Detector.Factories
{
    /// <summary>
    /// 探测器工厂接口 | Detector factory
    /// </summary>
    public interface IDetectorFactory
    {
        DetectorResult<IAreaDetector> CreateDetector(DetectorConfig config);
        IEnumerable<DetectorType> GetSupportedTypes();
    }
}
