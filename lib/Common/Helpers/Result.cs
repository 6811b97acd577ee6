/*
 * Carries success or failure with a message, and optionally a value, from services to callers;
 * instances come only from the static factories, because both constructors are non-public.
 */
namespace ImapBackupTool.Common.Helpers
{
    /// <summary>
    /// The answer of a service call: services report expected failures here instead of throwing,
    /// so the views can show the message.
    /// </summary>
    public class Result
    {
        protected Result(bool isSuccess, string errorMessage)
        {
            IsSuccess = isSuccess;
            // A null message becomes empty, so ErrorMessage is never null, even on success.
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public bool IsSuccess { get; }
        public bool IsFailure => !IsSuccess;
        public string ErrorMessage { get; }

        public static Result Success() => new Result(true, null);
        public static Result Fail(string errorMessage) => new Result(false, errorMessage);
        public static Result<T> Success<T>(T value) => Result<T>.Success(value);
        public static Result<T> Fail<T>(string errorMessage) => Result<T>.Fail(errorMessage);
    }

    public class Result<T> : Result
    {
        private Result(bool isSuccess, T value, string errorMessage)
            : base(isSuccess, errorMessage)
        {
            Value = value;
        }

        public T Value { get; }

        public static Result<T> Success(T value) => new Result<T>(true, value, null);
        /// <summary>
        /// 'new' hides the base Fail so that this one returns Result&lt;T&gt;; the value on failure
        /// is default, for example null or 0.
        /// </summary>
        public static new Result<T> Fail(string errorMessage) => new Result<T>(false, default, errorMessage);
    }
}
