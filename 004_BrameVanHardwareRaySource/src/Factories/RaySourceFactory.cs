/*
 * Builds ray source drivers from a type name and hands each one the configuration and event
 * aggregator given to the factory's constructor. A new instance is returned on every call.
 */
using System;
using System.Collections.Generic;
using BrameVan.Hardware.RaySource.Abstractions;
using BrameVan.Hardware.RaySource.Config;
using BrameVan.Hardware.RaySource.Implementations;
using Prism.Events;

namespace BrameVan.Hardware.RaySource.Factories
{
    public class RaySourceFactory : IRaySourceFactory
    {
        private readonly RaySourceConfig _config;
        private readonly IEventAggregator _eventAggregator;

        public RaySourceFactory(RaySourceConfig config, IEventAggregator eventAggregator)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        }

        public IXRaySource CreateRaySource(string sourceType)
        {
            if (string.IsNullOrWhiteSpace(sourceType))
                throw new ArgumentException("射线源类型不能为空", nameof(sourceType));

            // Matching ignores case: "comet225" and "Comet225" both upper-case to "COMET225". Any
            // other name throws NotSupportedException rather than returning null.
            return sourceType.ToUpperInvariant() switch
            {
                "COMET225" => new Comet225RaySource(_config, _eventAggregator),
                _ => throw new NotSupportedException($"不支持的射线源类型: {sourceType}")
            };
        }

        public IEnumerable<string> GetSupportedSourceTypes()
        {
            // A fresh list is built on each call. Its "Comet225" entry is accepted by
            // CreateRaySource because that method upper-cases its input.
            return new List<string> { "Comet225" };
        }
    }
}
