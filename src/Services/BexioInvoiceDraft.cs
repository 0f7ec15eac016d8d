using System.Collections.Generic;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public class BexioInvoiceDraft
{
    public BexioInvoice Invoice { get; set; }
    = null!;
    /// <summary>The contact to create in Bexio for this order.</summary>
    public BexioContact Contact { get; set; }
    /// <summary>The invoice positions.</summary>
    public IList<BexioPosition> Positions => Invoice?.Positions;
    public decimal CurrencyRate { get; set; } = decimal.One;
    public decimal ExpectedTotal { get; set; }
    public decimal RoundFactor { get; set; } = BexioAccountingDefaults.DefaultRoundFactor;
    public IList<BexioArticleCandidate> ArticleCandidates { get; } = new List<BexioArticleCandidate>();
    public IList<string> Warnings { get; } = new List<string>();
    public string? CurrencyCode { get; set; }
    public int MwstType { get; set; }
    public int ZeroTaxId { get; set; }
    public int RoundingAccountId { get; set; }
    public int? UnitId { get; set; }
    public string? Language { get; set; }
    public string? Error { get; set; }
    public string? Sku { get; set; }
    /// <summary>
    /// The bexio step that failed, or OrderUpload by default.
    /// </summary>
    public BexioLogType FailedStep { get; set; } = BexioLogType.OrderUpload;
    /// <summary>
    /// True when retrying can succeed.
    /// </summary>
    public bool Retryable { get; set; } = true;
}
