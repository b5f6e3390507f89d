using System;

namespace BrameVan.Hardware.Plc.Exceptions
{
    /// <summary>
    /// PLC 操作异常
    /// PLC operation exception
    /// </summary>
    public class PlcException : Exception
    {
        /// <summary>
        /// 构造函数
        /// Constructor
        /// </summary>
        public PlcException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 构造函数（带内部异常）
        /// Constructor with inner exception
        /// </summary>
        public PlcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
