// Stand-in for HslCommunication.OperateResult (the library is not served here): the outcome of one
// device call, with a message and error code when it failed.
namespace HslCommunication
{
    public class OperateResult
    {
        public OperateResult() { }

        public OperateResult(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "OK";
        public int ErrorCode { get; set; }

        public static OperateResult CreateSuccessResult() => new() { IsSuccess = true };
        public static OperateResult<T> CreateSuccessResult<T>(T content) => new() { IsSuccess = true, Content = content };
    }

    public class OperateResult<T> : OperateResult
    {
        public OperateResult() { }
        public OperateResult(int errorCode, string message) : base(errorCode, message) { }

        public T Content { get; set; } = default!;
    }
}
