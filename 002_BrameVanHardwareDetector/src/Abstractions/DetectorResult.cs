/*
 * Carries the outcome of a detector call as a value. Success sets IsSuccess and an optional
 * message. Failure leaves IsSuccess false and records an error text, an optional exception and a
 * code, which is -1 unless given. The generic form adds a Data payload and hides Failure so that a
 * typed failure keeps its type.
 */
using System;

namespace BrameVan.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 探测器操作结果 | Result of a detector operation
    /// </summary>
    public class DetectorResult
    {
        public bool IsSuccess { get; protected set; }
        public string? Message { get; protected set; }
        public string ErrorMessage { get; protected set; } = string.Empty;
        public Exception? Exception { get; protected set; }
        public int ErrorCode { get; protected set; }

        public static DetectorResult Success(string? message = null)
            => new DetectorResult { IsSuccess = true, Message = message };

        public static DetectorResult Failure(string errorMessage, Exception? exception = null, int errorCode = -1)
            => new DetectorResult { ErrorMessage = errorMessage, Exception = exception, ErrorCode = errorCode };
    }

    /// <summary>
    /// 带数据的探测器操作结果 | Detector result carrying data
    /// </summary>
    public class DetectorResult<T> : DetectorResult
    {
        /// <summary>
        /// Holds default(T) on failures, which is null for reference types, so read it only when
        /// IsSuccess is true.
        /// </summary>
        public T Data { get; private set; } = default!;

        public static DetectorResult<T> Success(T data, string message)
            => new DetectorResult<T> { IsSuccess = true, Data = data, Message = message };

        public static new DetectorResult<T> Failure(string errorMessage, Exception? exception = null, int errorCode = -1)
            => new DetectorResult<T> { ErrorMessage = errorMessage, Exception = exception, ErrorCode = errorCode };
    }
}
