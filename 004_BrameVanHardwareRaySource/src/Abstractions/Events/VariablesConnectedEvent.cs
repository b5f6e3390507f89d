using Prism.Events;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// PVI 变量连接状态事件（true：已连接，false：已断开）
    /// PVI variables connected event (true: connected, false: disconnected)
    /// </summary>
    public class VariablesConnectedEvent : PubSubEvent<bool>
    {
    }
}
