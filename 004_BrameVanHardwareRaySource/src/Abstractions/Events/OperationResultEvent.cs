using Prism.Events;

namespace BrameVan.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 操作结果事件
    /// Operation result event
    /// </summary>
    public class OperationResultEvent : PubSubEvent<OperationResultData>
    {
    }

    /// <summary>
    /// 操作结果数据
    /// Operation result data
    /// </summary>
    public class OperationResultData
    {
        /// <summary>
        /// 操作名称
        /// Operation name
        /// </summary>
        public string OperationName { get; set; }

        /// <summary>
        /// 操作是否成功
        /// Whether operation is successful
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 操作消息
        /// Operation message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 构造函数
        /// Constructor
        /// </summary>
        public OperationResultData(string operationName, bool isSuccess, string message = null)
        {
            // Values are stored as given; a null operation name or message is not replaced.
            OperationName = operationName;
            IsSuccess = isSuccess;
            // Message defaults to null, so subscribers must allow for a missing message even on
            // failure.
            Message = message;
        }
    }
}
