/*
 * A plain mutable record of one export run: integer tallies that start at zero, a busy flag, and
 * an error list that starts empty and can be added to but never replaced.
 */
namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Counts of one export run
/// </summary>
public class BexioRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int PaymentsCreated { get; set; }
    public int DocumentsSent { get; set; }
    public int RefundsCreated { get; set; }
    public int RefundsFailed { get; set; }
    public int OrdersMarkedPaid { get; set; }
    public bool IsBusy { get; set; }
    public IList<string> Errors { get; } = new List<string>();
}
