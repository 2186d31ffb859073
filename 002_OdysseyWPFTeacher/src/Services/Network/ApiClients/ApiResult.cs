/*
 * Two immutable result types for API calls. The private constructors leave only the static
 * factories: Success has no message (and, in the generic form, carries the value), while Fail has
 * a message and, in the generic form, default(T) as Value.
 */
namespace Odyssey.WPF.Teacher.Services.Network.ApiClients
{
    /// <summary>성공·실패 + 메시지. ViewModel에서 토스트/다이얼로그 분기에 사용.</summary>
    public class ApiResult
    {
        public bool IsSuccess { get; }
        public string? Message { get; }

        private ApiResult(bool ok, string? msg)
        {
            IsSuccess = ok;
            Message = msg;
        }

        public static ApiResult Success() => new(true, null);
        public static ApiResult Fail(string msg) => new(false, msg);
    }

    public class ApiResult<T>
    {
        public bool IsSuccess { get; }
        public T? Value { get; }
        public string? Message { get; }

        private ApiResult(bool ok, T? value, string? msg)
        {
            IsSuccess = ok;
            Value = value;
            Message = msg;
        }

        public static ApiResult<T> Success(T value) => new(true, value, null);
        public static ApiResult<T> Fail(string msg) => new(false, default, msg);
    }
}
