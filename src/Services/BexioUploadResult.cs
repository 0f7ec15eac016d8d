/*
 * Carries what became of uploading one order: one of five outcomes, the identifiers, status and
 * total of the resulting invoice and contact, plus error text, the failing step, a retry flag, the
 * exchanged JSON, warnings and a StopRun flag.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Result of one order upload
/// </summary>
public class BexioUploadResult
{
    public enum UploadOutcome { Uploaded, AlreadyUploaded, ReSynced, Skipped, Failed }

    public UploadOutcome Outcome { get; set; }
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; }
    public int InvoiceStatusId { get; set; }
    public decimal InvoiceTotal { get; set; }
    public int ContactId { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorDetails { get; set; }
    public BexioLogType FailedStep { get; set; }
    public bool Retryable { get; set; }
    public string Sku { get; set; }
    public string RequestJson { get; set; }
    public string ResponseJson { get; set; }
    public string Warnings { get; set; }
    public bool StopRun { get; set; }
}
