/*
 * Holds the outcome of one HTTP call: the request's method, URL and body, the raw and typed
 * response, flags that classify the error, and rate-limit values. Convert moves all of this onto a
 * response of another result type with only Data swapped, so a caller can map the payload and keep
 * the diagnostics. Describe returns the Error text, or falls back to FormatDetails, which
 * pretty-prints any JSON bodies.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public class BexioResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }

    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }

    public string Body { get; set; }
    public TResult Data { get; set; }
    public string Error { get; set; }
    public string ErrorCode { get; set; }
    public bool IsValidationError { get; set; }
    public bool IsAuthorizationError { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsConflict { get; set; }
    public bool IsTimeout { get; set; }
    public bool IsUncertain { get; set; }
    public bool IsRateLimited { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    /// <summary>
    /// True only for authorization failures or rate limiting. Timeouts, validation and not-found
    /// errors do not count.
    /// </summary>
    public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited;
    public int DurationMs { get; set; }
    public int? RateLimitLimit { get; set; }
    public int? RateLimitRemaining { get; set; }
    public int? RateLimitReset { get; set; }

    /// <summary>
    /// Copies every property except Data, which is replaced by the argument. A property added to
    /// the class must also be added here, or it is lost on conversion.
    /// </summary>
    public BexioResponse<TOther> Convert<TOther>(TOther data)
    {
        return new BexioResponse<TOther>
        {
            IsSuccess = IsSuccess,
            StatusCode = StatusCode,
            Method = Method,
            Url = Url,
            RequestBody = RequestBody,
            Body = Body,
            Data = data,
            Error = Error,
            ErrorCode = ErrorCode,
            IsValidationError = IsValidationError,
            IsAuthorizationError = IsAuthorizationError,
            IsNotFound = IsNotFound,
            IsConflict = IsConflict,
            IsTimeout = IsTimeout,
            IsUncertain = IsUncertain,
            IsRateLimited = IsRateLimited,
            RetryAtUtc = RetryAtUtc,
            DurationMs = DurationMs,
            RateLimitLimit = RateLimitLimit,
            RateLimitRemaining = RateLimitRemaining,
            RateLimitReset = RateLimitReset
        };
    }

    /// <summary>
    /// A non-empty Error wins. Otherwise the full request and response dump is returned.
    /// </summary>
    public string Describe() => string.IsNullOrEmpty(Error) ? FormatDetails() : Error;

    public string FormatDetails()
    {
        var sb = new StringBuilder();

        sb.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
        {
            sb.AppendLine("Request:");
            sb.AppendLine(FormatJson(RequestBody));
        }

        sb.AppendLine();
        sb.AppendLine($"Status: {StatusCode}, Duration: {DurationMs} ms");

        // The line is printed when any one of the three values is set, and unset values print as
        // empty.
        if (RateLimitLimit.HasValue || RateLimitRemaining.HasValue || RateLimitReset.HasValue)
            sb.AppendLine($"RateLimit: {RateLimitLimit}, Remaining: {RateLimitRemaining}, Reset: {RateLimitReset}");

        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(FormatJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"Error: {Error}");
        }

        // TrimEnd removes the newline that the last AppendLine leaves.
        return sb.ToString().TrimEnd();
    }

    private static string FormatJson(string body)
    {
        try
        {
            // If the body is not valid JSON, the catch returns it unchanged, so formatting never
            // throws.
            return JToken.Parse(body).ToString(Newtonsoft.Json.Formatting.Indented);
        }
        catch
        {
            return body;
        }
    }
}
