/*
 * Response and result shapes for API calls. ApiEnvelope is the success and error body that
 * responses such as AbilityBookResponse extend. ApiFailure normalises an error, and ApiResult
 * holds either a value or a failure.
 */
using System;

namespace Expedition.Client.Core
{
    [Serializable]
    public class ApiEnvelope
    {
        public bool success;

        public ApiError error;
    }

    [Serializable]
    public class ApiError
    {
        public string code;
        public string message;
    }

    public sealed class ApiFailure
    {
        public readonly string Code;
        public readonly string Message;
        public readonly long StatusCode;

        /// <summary>
        /// A null or empty code or message is replaced by a fixed default, so Code and Message are
        /// never empty. statusCode is kept exactly as given, and 0 for a failure found locally.
        /// </summary>
        public ApiFailure(string code, string message, long statusCode = 0)
        {
            Code = string.IsNullOrEmpty(code) ? "REQUEST_FAILED" : code;
            Message = string.IsNullOrEmpty(message) ? "The request could not be completed." : message;
            StatusCode = statusCode;
        }
    }

    /// <summary>HTTP success (JSON object of type T) OR structured domain error.</summary>
    public sealed class ApiResult<T> where T : class
    {
        public bool Succeeded { get; private set; }
        public T Value { get; private set; }
        public ApiFailure Failure { get; private set; }

        /// <summary>
        /// The private constructor means results exist only through FromValue or FromFailure, which
        /// keep Succeeded consistent with the field set. FromValue does not reject a null value.
        /// </summary>
        ApiResult() { }

        public static ApiResult<T> FromValue(T value) =>
            new ApiResult<T> { Succeeded = true, Value = value };

        public static ApiResult<T> FromFailure(ApiFailure failure) =>
            new ApiResult<T> { Succeeded = false, Failure = failure };
    }
}
