using Prism.Events;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// X-Ray状态变更事件
    /// X-Ray state changed event
    /// </summary>
    public class XrayStateChangedEvent : PubSubEvent<bool>
    {
    }
}
