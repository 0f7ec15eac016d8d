// Stand-in for nopCommerce: Nop.Services.Logging (ILogger and DefaultLogger writing Log rows).
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);

    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null);
}

public partial class DefaultLogger : ILogger
{
    private const int InformationLevel = 20;
    private const int WarningLevel = 30;
    private const int ErrorLevel = 40;

    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    /// <summary>
    /// Stub stores only level, messages and time; nopCommerce's logger also records customer, IP
    /// and page URLs and skips ignored messages.
    /// </summary>
    protected virtual async Task InsertLogAsync(int logLevelId, string message, Exception exception) =>
        await _logRepository.InsertAsync(new Log
        {
            LogLevelId = logLevelId,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        }, false);

    public virtual Task InformationAsync(string message, Exception exception = null) => InsertLogAsync(InformationLevel, message, exception);

    public virtual Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(WarningLevel, message, exception);

    public virtual Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(ErrorLevel, message, exception);
}
