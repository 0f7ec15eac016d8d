/*
 * Plain data holder pairing a Bexio position with article fields: number, name, optional
 * description, type id, net price and tax id.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public class BexioArticleCandidate
{
    /// <summary>
    /// Marked non-null with null!, so it must be assigned before use.
    /// </summary>
    public BexioPosition Position { get; set; }
    = null!;
    public string ArticleNumber { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public int ArticleTypeId { get; set; }
    public decimal NetPrice { get; set; }
    public int TaxId { get; set; }
}
