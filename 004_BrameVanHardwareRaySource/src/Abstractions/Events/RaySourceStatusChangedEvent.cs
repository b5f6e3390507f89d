using Prism.Events;
using BrameVan.Hardware.RaySource.Abstractions.Enums;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 射线源状态变化事件（射线开/关、预热），由射线源发布
    /// Ray source status changed event (beam on/off, warm-up), published by the source
    /// </summary>
    public class RaySourceStatusChangedEvent : PubSubEvent<RaySourceStatus>
    {
    }
}
