/*
 * Brings a draft's total in Bexio to an expected total. When the gap exceeds the rounding
 * tolerance, it appends one zero-VAT position carrying the difference. Small gaps within tolerance
 * pass with a warning, and gaps above MaxAdjustment return an error. Without a zero tax rate, a
 * warning is added and the invoice is left unchanged. After a position is added, the invoice is
 * re-read so the caller gets Bexio's recalculated total. The caller's details and warnings lists
 * are appended to as the steps run.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Represents a plugin service
    /// </summary>
    public partial class BexioAccountingService : IBexioAccountingService
    {
        /// <summary>
        /// Appends a zero-VAT position to an already created draft in Bexio so its total matches
        /// the given expected total. If the difference cannot be bridged, an error or warning explains why.
        /// </summary>
        private async Task<(BexioInvoice Invoice, string Error, bool IsConnectionProblem)> AppendCorrectionAsync(
            BexioConnection connection, int? unitId, int accountId,
            BexioInvoice invoice, decimal expectedTotal, string currencyCode, string language, decimal roundFactor, int zeroTaxId,
            IList<string> details, IList<string> warnings)
        {
            // A missing total is treated as zero, so the whole expected total becomes the
            // difference.
            var actualTotal = invoice.Total ?? 0m;
            // Example: expected 100.00 and actual 99.95 give a difference of +0.05, which adds a
            // 0.05 position. A negative difference produces a negative position that lowers the
            // total.
            var difference = expectedTotal - actualTotal;
            var tolerance = BexioAccountingDefaults.GetRoundingTolerance(roundFactor);

            // Within tolerance the original invoice is returned with no error; only a non-zero gap
            // adds a warning.
            if (Math.Abs(difference) <= tolerance)
            {
                if (difference != 0)
                    warnings.Add($"Bexio document total {actualTotal:0.########} {currencyCode} differs from the expected total {expectedTotal:0.########} {currencyCode} " +
                        $"by only {difference:0.########} {currencyCode} (rounding setting {roundFactor:0.########}) and is considered matching.");

                return (invoice, null, false);
            }

            if (Math.Abs(difference) > BexioAccountingDefaults.MaxAdjustment)
                return (invoice, BexioInvoiceBuilder.GetDifferenceError(expectedTotal, difference, currencyCode), false);

            // A missing zero tax rate is a warning rather than an error, so the upload continues
            // with the gap left in place.
            if (zeroTaxId <= 0)
            {
                warnings.Add($"Bexio document total {actualTotal:0.########} {currencyCode}, difference {difference:0.########} {currencyCode}: " +
                    "no zero tax rate configured, could not add a correction position.");

                return (invoice, null, false);
            }

            // With Amount 1 the unit price equals the difference, rounded to six places. An
            // account id of zero or less is sent as null.
            var position = await _bexioHttpClient.AddCustomPositionAsync(connection, invoice.Id ?? 0, new BexioPosition
            {
                Amount = 1,
                UnitId = unitId,
                AccountId = accountId > 0 ? accountId : null,
                TaxId = zeroTaxId,
                Text = BexioDocumentTexts.Get(language, BexioDocumentTexts.Difference),
                UnitPrice = Math.Round(difference, 6, MidpointRounding.AwayFromZero),
                DiscountInPercent = 0,
            });

            // Details are recorded before the success check, so the API response is kept even when
            // adding the position fails.
            details.Add(position.FormatDetails());

            if (!position.IsSuccess)
                return (invoice, $"Could not add the difference position ({difference:0.########} {currencyCode}): {position.Error}", position.IsConnectionProblem);

            // The invoice is re-read to get the total as Bexio recalculated it after the new
            // position.
            var reloaded = await _bexioHttpClient.GetInvoiceAsync(connection, invoice.Id ?? 0);

            details.Add(reloaded.FormatDetails());

            if (!reloaded.IsSuccess || reloaded.Data == null)
                return (invoice, "Could not reload the adjusted invoice: " + reloaded.Error, reloaded.IsConnectionProblem);

            // Any residue left outside the tolerance is only reported as a warning. The reloaded
            // invoice is still returned without an error.
            var residue = expectedTotal - (reloaded.Data.Total ?? 0m);

            warnings.Add($"Difference of {difference:0.########} {currencyCode} added to the Bexio document as a zero-VAT position" +
                (Math.Abs(residue) > tolerance
                    ? $"; still deviating by {residue:0.########} {currencyCode}."
                    : "."));

            return (reloaded.Data, null, false);
        }
    }
}
