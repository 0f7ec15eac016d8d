// Stand-in for nopCommerce: Nop.Core.Domain.Logging.Log, one row of the host's system log.
namespace Nop.Core.Domain.Logging;

public partial class Log : BaseEntity
{
    public int LogLevelId { get; set; }

    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
