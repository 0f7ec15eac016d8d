/*
 * Links the invoice draft's article candidates to bexio articles, with one group per article
 * number compared without case. Each group's article ID comes from the static cache, keyed by
 * company and lowercased number. Failing that, it comes from a bexio search matched on the
 * internal code, or, in MatchAndCreate mode, from a newly created article, and the resolved ID is
 * then cached. Every position in a resolved group becomes an article position carrying that ID. A
 * failed lookup, a failed creation or disabled creation adds a draft warning and leaves that
 * group's positions untouched, so the invoice can still be built.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    /// <inheritdoc />
    public async Task SyncItemsAsync(BexioInvoiceDraft draft, BexioConnection connection, BexioAccountingSettings settings, Order order)
    {
        // Nothing is done when item sync is off or the draft has no candidates.
        if (settings.ItemSyncMode == ItemSyncMode.None || !draft.ArticleCandidates.Any())
            return;

        foreach (var group in draft.ArticleCandidates.GroupBy(candidate => candidate.ArticleNumber, StringComparer.InvariantCultureIgnoreCase))
        {
            // Only the first candidate of a group supplies type, name, description, price and tax
            // for a new article. The group key is that first candidate's spelling, so 'ab-1'
            // followed by 'AB-1' gives one group keyed 'ab-1'.
            var candidate = group.First();
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(BexioCacheKeys.ArticleIdCacheKey, connection.CompanyId, group.Key.ToLowerInvariant());
            // Zero is the default, so any value of 0 or less means there is no cached ID and a
            // lookup runs.
            var articleId = await _staticCacheManager.GetAsync<int>(cacheKey, 0);

            if (articleId <= 0)
            {
                var found = await _bexioHttpClient.FindArticlesAsync(connection, group.Key);
                if (!found.IsSuccess)
                {
                    draft.Warnings.Add($"Item sync for '{group.Key}' failed: {found.Error}");
                    continue;
                }

                // The search result is narrowed to an exact, case-insensitive internal code match,
                // and the first match wins.
                var existing = found.Data?.FirstOrDefault(article =>
                    string.Equals(article.InternCode, group.Key, StringComparison.InvariantCultureIgnoreCase));

                if (existing != null)
                    articleId = existing.Id!.Value;
                else if (settings.ItemSyncMode == ItemSyncMode.MatchAndCreate)
                {
                    var created = await _bexioHttpClient.CreateArticleAsync(connection, new BexioArticle
                    {
                        UserId = settings.UserId > 0 ? settings.UserId : null,
                        ArticleTypeId = candidate.ArticleTypeId,
                        InternCode = group.Key,
                        InternName = candidate.Name,
                        InternDescription = candidate.Description,
                        SalePrice = candidate.NetPrice,
                        CurrencyId = draft.Invoice.CurrencyId,
                        TaxIncomeId = candidate.TaxId > 0 ? candidate.TaxId : null,
                        UnitId = draft.UnitId,
                        IsStock = false
                    });

                    // A call that succeeds but returns no positive ID is treated as a failed
                    // creation.
                    if (!created.IsSuccess || created.Data is not { Id: > 0 })
                    {
                        draft.Warnings.Add($"Item creation for '{group.Key}' failed: {created.Error}");
                        await _bexioLogService.LogAsync(settings, order.StoreId, BexioLogType.Item, BexioLogLevel.Error,
                            $"Failed to create bexio article {group.Key} for order {order.CustomOrderNumber}: {created.Error}",
                            created.FormatDetails(), order.Id, group.Key);
                        continue;
                    }

                    articleId = created.Data.Id!.Value;
                    await _bexioLogService.LogAsync(settings, order.StoreId, BexioLogType.Item, BexioLogLevel.Success,
                        $"Created bexio article {group.Key} for order {order.CustomOrderNumber}.",
                        created.FormatDetails(), order.Id, group.Key);
                }
                else
                {
                    draft.Warnings.Add($"Item '{group.Key}' was used without a bexio article ID because bexio item creation is disabled.");
                    continue;
                }

                // Only IDs obtained from bexio reach the cache, because every failure path
                // continues before this line, so no zero is stored.
                await _staticCacheManager.SetAsync(cacheKey, articleId);
            }

            // Every position in the group, not only the first, gets the same type and article ID.
            foreach (var position in group)
            {
                position.Position.Type = "KbPositionArticle";
                position.Position.ArticleId = articleId;
            }
        }
    }
}
