using Prism.Events;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 错误发生事件
    /// Error occurred event
    /// </summary>
    public class ErrorOccurredEvent : PubSubEvent<string>
    {
    }
}
