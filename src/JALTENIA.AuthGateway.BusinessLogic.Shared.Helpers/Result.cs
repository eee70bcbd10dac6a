/*
 * Wraps an operation's outcome as a success flag plus either an ErrorMessage or, in the generic
 * form, a typed result object. The static factories set both fields together, so a success carries
 * a null error and a failure carries a message; check IsSuccess before reading ResultObject.
 */
namespace JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

public class Result<TResult> : Result
where  TResult : class
{
    public TResult? ResultObject { get; set; }
}

public class Result
{
    public ErrorMessage? ErrorMessage { get; set; }
    public bool IsSuccess                  { get; set; }

    public static Result<TResult> Success<TResult>(TResult result)
    where TResult : class =>
        new()
        {
            ResultObject = result,
            ErrorMessage = null,
            IsSuccess    = true
        };

    /// <summary>
    /// Returns the non-generic base type, so where a Result&lt;TResult&gt; is expected, use
    /// Error&lt;TResult&gt; instead.
    /// </summary>
    public static Result Error(ErrorMessage message) =>
        new()
        {
            ErrorMessage = message,
            IsSuccess    = false
        };

    public static Result Success() =>
        new()
        {
            ErrorMessage = null,
            IsSuccess    = true
        };

    public static Result<TResult> Error<TResult>(ErrorMessage message) where TResult : class =>
        new()
        {
            ResultObject = null,
            ErrorMessage = message,
            IsSuccess    = false
        };
}
