using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Implementation of <see cref="IBexioAccountingService"/>.
    /// </summary>
    public partial class BexioAccountingService : IBexioAccountingService
    {
		protected static string GetExportBlocker(Order order, BexioAccountingSettings settings, UploadSource source)
		{
			if (order == null || order.Deleted)
			{
				return global::c.a("", 60208);
			}
			if (order.OrderStatus == OrderStatus.Cancelled)
			{
				return global::c.a("", 63128) + order.CustomOrderNumber + global::c.a("", 62985);
			}
			if (order.PaymentStatus == PaymentStatus.Refunded)
			{
				return global::c.a("", 63128) + order.CustomOrderNumber + global::c.a("", 61138);
			}
			if (order.PaymentStatus == PaymentStatus.Voided)
			{
				return global::c.a("", 63128) + order.CustomOrderNumber + global::c.a("", 62547);
			}

			if (source == UploadSource.Manual || source == UploadSource.Bulk)
			{
				return null;
			}

			var excludedMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
				.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
			if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName) &&
				excludedMethods.Contains(order.PaymentMethodSystemName, StringComparer.InvariantCultureIgnoreCase))
			{
				return global::c.a("", 58891) + order.PaymentMethodSystemName + global::c.a("", 59413);
			}

			if (settings.SkipZeroTotalOrders && order.OrderTotal == decimal.Zero)
			{
				return global::c.a("", 63251);
			}

			return settings.ExportTrigger switch
			{
				ExportTrigger.OrderPaid when !BexioInvoiceBuilder.IsPaid(order) =>
					$"{(global::c.a("", 63128))}{order.CustomOrderNumber}{(global::c.a("", 57746))}{order.PaymentStatus}{(global::c.a("", 58207))}",
				ExportTrigger.OrderShipped when !IsShipped(order) =>
					$"{(global::c.a("", 63128))}{order.CustomOrderNumber}{(global::c.a("", 57936))}{order.ShippingStatus}{(global::c.a("", 60773))}",
				ExportTrigger.OrderCompleted when order.OrderStatus != OrderStatus.Complete =>
					$"{(global::c.a("", 63128))}{order.CustomOrderNumber}{(global::c.a("", 59030))}{order.OrderStatus}{(global::c.a("", 63387))}",
				_ => null
			};
		}

		protected static bool RegisterFailedAttempt(BexioOrderSync record, BexioAccountingSettings settings, string error, bool retryable)
		{
			var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
			record.Attempts++;
			record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

			if (!retryable || record.Attempts >= maxAttempts)
			{
				record.NextAttemptOnUtc = null;
				return true;
			}

			var delays = BexioAccountingDefaults.RetryDelays;
			record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
			return false;
		}

		protected static BexioUploadResult GetExistingResult(BexioOrderSync record) => new()
		{
			Outcome = BexioUploadResult.UploadOutcome.AlreadyUploaded,
			InvoiceId = record.InvoiceId,
			InvoiceNumber = record.InvoiceNumber,
			InvoiceStatusId = record.InvoiceStatusId,
			InvoiceTotal = record.InvoiceTotal,
			ContactId = record.ContactId
		};

		protected static BexioUploadResult ErrorResult(string message) => new()
		{
			Outcome = BexioUploadResult.UploadOutcome.Failed,
			ErrorMessage = message,
			Retryable = false
		};

		protected virtual async Task<ContactOutcome> ResolveContactAsync(Order order, BexioAccountingSettings settings, BexioConnection connection, BexioCompanyLists lists, BexioInvoiceDraft draft)
		{
			var result = new ContactOutcome();
			var key = (settings.ContactKey ?? "email").Trim().ToLowerInvariant();
			var allowCreate = settings.AllowContactCreation ?? connection.AllowContactCreation;

			async Task<ContactOutcome> CreateAsync()
			{
				var created = await _bexioHttpClient.CreateContactAsync(connection, draft.Contact);
				if (!created.IsSuccess)
				{
					result.Error = global::c.a("", 57611) + created.Describe();
					return result;
				}

				result.ContactId = created.Data?.Id ?? 0;
				result.Created = true;
				await _logger.InformationAsync(ZENDATRALogTextNameResolver.ResolveName(result.ContactId, true)
					+ global::c.a("", 62399) + order.CustomOrderNumber);
				return result;
			}

			if (key == global::c.a("", 59935))
			{
				if (order.CustomerId <= 0)
				{
					result.Error = global::c.a("", 58403);
					return result;
				}

				var mapping = await settings.ReadJsonAsync<BexioContactMapping>(order.CustomerId);
				if (mapping?.ContactId > 0)
				{
					var existing = _bexioHttpClient.GetCached(lists.Contacts, contact => contact.Id.GetValueOrDefault(), mapping.ContactId);
					if (existing != null)
					{
						result.ContactId = existing.Id.GetValueOrDefault();
						result.Reused = true;
						return result;
					}
				}

				if (!allowCreate)
				{
					result.Error = global::c.a("", 58257) + order.CustomerId + global::c.a("", 59566);
					return result;
				}

				var outcome = await CreateAsync();
				if (outcome.Error is not null)
					return outcome;

				await settings.WriteJsonAsync(order.CustomerId, new BexioContactMapping
				{
					ContactId = outcome.ContactId,
					CreatedOnUtc = DateTime.UtcNow
				});
				return outcome;
			}

			var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
			var reference = key switch
			{
				_ when key == global::c.a("", 59943) => address?.Company ?? order.BillingAddress?.Company,
				_ when key == global::c.a("", 58852) => BexioInvoiceBuilder.JoinName(address?.FirstName ?? order.BillingAddress?.FirstName, address?.LastName ?? order.BillingAddress?.LastName),
				_ => address?.Email ?? order.BillingAddress?.Email ?? order.Customer?.Email
			};
			if (string.IsNullOrWhiteSpace(reference))
			{
				result.Error = global::c.a("", 57922) + key + global::c.a("", 59581);
				return result;
			}

			reference = reference.Trim();

			var existingContact = lists.Contacts.FirstOrDefault(contact => string.Equals((key switch
			{
				_ when key == global::c.a("", 62553) => contact.Mail,
				_ when key == global::c.a("", 59943) => contact.Name1,
				_ => BexioInvoiceBuilder.JoinName(contact.Name2, contact.Name1)
			})?.Trim(), reference, StringComparison.OrdinalIgnoreCase));
			if (existingContact is not null)
			{
				result.ContactId = existingContact.Id.GetValueOrDefault();
				result.Reused = true;
				return result;
			}

			if (!allowCreate)
			{
				result.Error = global::c.a("", 57922) + reference + global::c.a("", 57896);
				return result;
			}

			return await CreateAsync();
		}

		protected virtual async Task ResolveArticlesAsync(BexioInvoiceDraft draft, BexioAccountingSettings settings, BexioConnection connection, Order order)
		{
			foreach (var position in draft.Positions)
			{
				if (position.Type != "KbPositionCustom" || position.ArticleId > 0 || string.IsNullOrWhiteSpace(position.Text))
					continue;

				var outcome = await _bexioHttpClient.EnsureArticleAsync(position.Text, position.SKU, connection);
				if (!outcome.IsSuccess)
				{
					await _logger.WarningAsync(global::c.a("", 54436) + order.CustomOrderNumber + global::c.a("", 62860) + position.Text + global::c.a("", 62028) + outcome.Describe());
					continue;
				}

				position.ArticleId = outcome.Data?.Id ?? 0;
			}
		}

		protected virtual async Task<DocumentLookup> FindInvoiceByReferenceAsync(BexioConnection connection, int contactId, decimal expectedTotal, string reference, DateTime uncertainSinceUtc, Func<IEnumerable<int>, Task<IList<int>>> excludeAsync)
		{
			var lookup = new DocumentLookup();
			if (string.IsNullOrWhiteSpace(reference) || contactId <= 0)
				return lookup;

			var windowFromUtc = uncertainSinceUtc.AddMinutes(-10);
			var criteria = new List<BexioSearchCriterion>
			{
				new() { Field = global::c.a("", 61772), Value = contactId, Criteria = global::c.a("", 61823) }
			};

			var candidates = new List<BexioInvoice>();
			var complete = false;
			var newestFirst = true;
			for (var page = 0; page < BexioAccountingDefaults.MaxLookupPages; page++)
			{
				var parameters = new List<KeyValuePair<string, string>>
				{
					new(global::c.a("", 61109), BexioAccountingDefaults.LookupPageSize.ToString(CultureInfo.InvariantCulture)),
					new(global::c.a("", 57932), (page * BexioAccountingDefaults.LookupPageSize).ToString(CultureInfo.InvariantCulture))
				};
				if (newestFirst)
				{
					parameters.Insert(0, new KeyValuePair<string, string>(global::c.a("", 62068), global::c.a("", 62844)));
				}

				var response = await _bexioHttpClient.SendAsync<List<BexioInvoice>>(connection, HttpMethod.Post, global::c.a("", 61053), parameters, criteria, true);
				if (!response.IsSuccess && response.IsValidationError && newestFirst)
				{
					newestFirst = false;
					candidates.Clear();
					page = -1;
					continue;
				}

				if (!response.IsSuccess)
				{
					return lookup.Fail<List<BexioInvoice>>(response);
				}

				var items = response.Data ?? [];

				var exactMatch = items.FirstOrDefault(item => item.Id > 0 &&
					string.Equals(item.ApiReference?.Trim(), reference, StringComparison.Ordinal));
				if (exactMatch != null)
				{
					lookup.MatchId = (await excludeAsync(new[] { exactMatch.Id!.Value })).FirstOrDefault();
					if (lookup.MatchId > 0)
					{
						return lookup;
					}
				}

				candidates.AddRange(items.Where(item => item.Id > 0 &&
					Math.Abs(item.Total.GetValueOrDefault(expectedTotal) - expectedTotal) <= 1.05m));

				if (items.Count < BexioAccountingDefaults.LookupPageSize)
				{
					complete = true;
					break;
				}

				if (newestFirst && items.Zip(items.Skip(1)).All(pair => pair.First.Id.GetValueOrDefault() > pair.Second.Id.GetValueOrDefault()))
				{
					var lastUpdatedUtc = BexioHttpClient.ParseDateTime(items.Last().UpdatedAt);
					if (lastUpdatedUtc.HasValue && lastUpdatedUtc.Value < windowFromUtc)
					{
						complete = true;
						break;
					}
				}
			}

			var foreignInvoiceIds = await excludeAsync(candidates.Select(item => item.Id!.Value));
			if (!complete || foreignInvoiceIds.Count > BexioAccountingDefaults.MaxLookupCandidates)
				return lookup.Incomplete(uncertainSinceUtc);

			foreach (var invoiceId in foreignInvoiceIds)
			{
				var detail = await _bexioHttpClient.GetInvoiceAsync(connection, invoiceId);
				if (!detail.IsSuccess)
					return lookup.Fail<BexioInvoice>(detail);

				if (string.Equals(detail.Data?.ApiReference?.Trim(), reference, StringComparison.Ordinal))
				{
					lookup.MatchId = invoiceId;
					return lookup;
				}
			}

			return lookup;
		}

		protected virtual async Task<IList<int>> ExcludeOwnedByOtherOrdersAsync(IEnumerable<int> invoiceIds, int orderId)
		{
			var ids = invoiceIds.Where(id => id > 0).Distinct().ToList();
			if (!ids.Any())
				return ids;

			var syncRecords = await _bexioOrderSyncService.GetByInvoiceIdsAsync(ids.ToArray());
			var owned = syncRecords.Where(record => record.OrderId != orderId).Select(record => record.InvoiceId).ToHashSet();
			var refunds = await _bexioOrderSyncService.GetRefundsByCreditInvoiceIdsAsync(ids.ToArray());
			var credits = refunds.Select(refund => refund.CreditInvoiceId).ToHashSet();
			return ids.Where(id => !owned.Contains(id) && !credits.Contains(id)).ToList();
		}

		protected virtual async Task<(BexioInvoice Invoice, string Error, bool RetryLater)> CorrectRoundingAsync(BexioConnection connection, BexioInvoice invoice, decimal expectedTotal, decimal roundFactor, int zeroTaxId, int accountId, int? unitId, string language, string currencyCode, IList<string> warnings, IList<string> details)
		{
			for (var correction = 0; correction < 2; correction++)
			{
				var itemsOk = invoice.TotalRoundingCorrection.GetValueOrDefault() >= 0;
				if (invoice.TotalRoundingCorrection.GetValueOrDefault() > 0.25m)
				{
					return (invoice, string.Format(BexioPlugin.Resources.GetValueOrDefault("bexio.upload.rounding.large", "bexio corrects the total by {0} - bookkeeping every position exactly is not possible. The export is cancelled; issue this order in bexio instead."), invoice.TotalRoundingCorrection), false);
				}

				if (!itemsOk)
				{
					return (invoice, global::c.a("", 53749), false);
				}

				if (invoice.TotalRoundingCorrection.GetValueOrDefault() > 0)
				{
					return (invoice, null, false);
				}

				if (invoice.TotalRoundingCorrection.GetValueOrDefault() == 0 && roundFactor > 0)
				{
					var analysis = await _bexioHttpClient.GetInvoiceAnalysisAsync(connection, invoice.Id!.Value);
					if (analysis.IsSuccess && analysis.Data?.Items.Any(item => item.Tax?.Id == zeroTaxId) == true)
					{
						var unrounded = analysis.Data.Total;
						var deviation = Math.Abs(unrounded - Math.Round(unrounded * roundFactor, MidpointRounding.AwayFromZero) / roundFactor);
						if (deviation == 0)
						{
							return (invoice, null, false);
						}

						return (invoice, string.Format(BexioPlugin.Resources.GetValueOrDefault("bexio.upload.rounding.zero-tax-residual", "bexio does not round invoices containing zero-rated positions (here {0}). The resulting customer price may deviate from the shop by {1:0.00}. Book the difference as 'Rounding' manually or in bexio, or export this order without the rounding option."), unrounded, deviation), false);
					}
				}

				return (invoice, null, false);
			}

			return (invoice, null, false);
		}
    }
}
