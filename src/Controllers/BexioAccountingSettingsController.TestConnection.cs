/*
 * Runs the Bexio connection test for one store scope and reports the outcome as an admin
 * notification. TestConnectionAsync returns company, user and error together, and a non-null
 * company alone counts as success.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Data;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers
{
    public partial class BexioAccountingSettingsController : BaseAdminController
    {
        /// <summary>
        /// The success text receives the company name, then the VAT number or the localized
        /// not-available text when that number is empty or whitespace, then the user's display
        /// name, which is an empty argument when user is null. A null company always leads to the
        /// failure text with the returned error.
        /// </summary>
        private async Task TestApiConnectionAsync(int storeScope)
        {
            var (company, user, error) = await _bexioAccountingService.TestConnectionAsync(storeScope);

            if (company != null)
                _notificationService.SuccessNotification(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Bexio.Plugin.Misc.BexioAccounting.ApiTest"),
                    company.Name,
                    string.IsNullOrWhiteSpace(company.MwstNr)
                        ? await _localizationService.GetResourceAsync("MelveVo.Bexio.Plugin.Misc.BexioAccounting.Processed.NA")
                        : company.MwstNr,
                    user?.DisplayName));
            else
                _notificationService.ErrorNotification(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Bexio.Plugin.Misc.BexioAccounting.ApiTestFailed"),
                    error));
        }
    }
}
