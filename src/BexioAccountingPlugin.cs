/*
 * Installs, removes and upgrades a Bexio accounting integration inside nopCommerce. Installation
 * seeds locale resources, a default settings record, an invoice email template with German, French
 * and Italian translations, widget activation and a recurring export task. Uninstall deletes those
 * pieces and also sweeps leftover settings keys, admin-page generic attributes and a log
 * directory. Updates compare the stored Version with PluginLog.ReleaseVersion to decide whether to
 * refresh locales and bump the version. Widget rendering covers three admin order zones, each
 * served by one view component.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BexioAccounting
{
    /// <summary>
    /// Bexio Accounting plugin
    /// </summary>
    public class BexioAccountingPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Fields

        /// <summary>
        /// Only DefaultEmailAccountId is read, to attach the invoice template to the store's
        /// default sender account.
        /// </summary>
        private readonly EmailAccountSettings _emailAccountSettings;
        private readonly ILanguageService _languageService;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly ISettingService _settingService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Used only during uninstall, to bulk-delete attributes whose key starts with the
        /// admin-page prefix.
        /// </summary>
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        /// <summary>
        /// Mutated in place and then saved, so activating or deactivating the widget changes the
        /// shared settings instance as well as the stored value.
        /// </summary>
        private readonly WidgetSettings _widgetSettings;

        #endregion Fields

        #region Ctor

        public BexioAccountingPlugin(EmailAccountSettings emailAccountSettings,
            ILanguageService languageService,
            ILocalizedEntityService localizedEntityService,
            IMessageTemplateService messageTemplateService,
            ISettingService settingService,
            IScheduleTaskService scheduleTaskService,
            IWebHelper webHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            WidgetSettings widgetSettings)
        {
            _emailAccountSettings = emailAccountSettings;
            _languageService = languageService;
            _localizedEntityService = localizedEntityService;
            _messageTemplateService = messageTemplateService;
            _settingService = settingService;
            _scheduleTaskService = scheduleTaskService;
            _webHelper = webHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _widgetSettings = widgetSettings;
        }

        #endregion Ctor

        #region Utilities
        /// <summary>
        /// Idempotent: if any template with the invoice name already exists, the method returns
        /// early, so neither the template nor its translations are created twice on reinstall.
        /// </summary>
        private async Task InstallMessageTemplateAsync()
        {
            var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(BexioAccountingDefaults.InvoiceEmailTemplateName);
            if (templates.Any())
                return;

            // %Store.Name% and %Customer.FullName% are message tokens filled in when an email is
            // built; this English text is the default for languages without a translation below.
            var template = new MessageTemplate
            {
                Name = BexioAccountingDefaults.InvoiceEmailTemplateName,
                Subject = "Your invoice from %Store.Name%",
                Body = "<p>Hello %Customer.FullName%,</p><p>Please find your invoice attached.</p><p>Best regards,<br />%Store.Name%</p>",
                IsActive = true,
                EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
                LimitedToStores = false
            };
            // The template must be inserted first because the localized values saved below are
            // keyed by the template's Id.
            await _messageTemplateService.InsertMessageTemplateAsync(template);
            // Keys are bare two-letter language codes and are compared case-insensitively, so "DE"
            // from a culture string still matches "de".
            var localeDictionary = new Dictionary<string, (string Subject, string Body)>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["de"] = ("Ihr Rechnung von %Store.Name%", "<p>Guten Tag %Customer.FullName%,</p><p>Die Rechnung befindet sich in der Beilage.</p><p>Freundliche Grüsse,<br />%Store.Name%</p>"),
                ["fr"] = ("Votre facture de %Store.Name%", "<p>Bonjour %Customer.FullName%,</p><p>Vous trouverez la facture en pièce jointe.</p><p>Cordialement,<br />%Store.Name%</p>"),
                ["it"] = ("La tua fattura da %Store.Name%", "<p>Buongiorno %Customer.FullName%,</p><p>In allegato la tua fattura.</p><p>Cordiali saluti,<br />%Store.Name%</p>")
            };

            // showHidden includes unpublished languages, so their translations are already in
            // place if they are enabled later.
            foreach (var language in await _languageService.GetAllLanguagesAsync(showHidden: true))
            {
                // Keeps only the part before the first dash, e.g. "de-CH" gives "de" and "fr-FR"
                // gives "fr"; a null culture becomes an empty string, which matches no key and is
                // skipped.
                var cultureCode = (language.LanguageCulture ?? string.Empty).Split('-', StringSplitOptions.None)[0];
                // Languages such as "en-US" have no entry and fall back to the default English
                // subject and body.
                if (!localeDictionary.TryGetValue(cultureCode, out var localeValues))
                    continue;

                await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Subject, localeValues.Subject, language.Id);
                await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Body, localeValues.Body, language.Id);
            }
        }
        #endregion Utilities

        #region Methods

        /// <summary>Gets a configuration page URL</summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/BexioAccountingSettings/Configure";
        }

        /// <summary>
        /// Gets a widget zones where this widget should be rendered
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the widget zones
        /// </returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // A new list is built on each call, so callers cannot change the zones seen by later
            // calls.
            return Task.FromResult<IList<string>>(new List<string>
            {
                AdminWidgetZones.OrderDetailsBlock,
                AdminWidgetZones.OrderDetailsButtons,
                AdminWidgetZones.OrderListButtons
            });
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            // Only null is rejected; every non-null zone, including unknown ones, maps to the same
            // view component.
            ArgumentNullException.ThrowIfNull(widgetZone);

            return typeof(Components.BexioAccountingViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin in the widget list
        /// </summary>
        public bool HideInWidgetList => true;

        /// <summary>
        /// Order matters: settings and the template exist before the widget and task are activated,
        /// and base.InstallAsync runs last to mark the plugin installed.
        /// </summary>
        public override async Task InstallAsync()
        {
            //locales
            await InstallLocaleResources.InstallAsync();

            //settings
            await _settingService.SaveSettingAsync(new BexioAccountingSettings
            {
                Enabled = true,
                ConnectionMode = ConnectionMode.PersonalAccessToken,
                AccessToken = string.Empty,
                ClientId = string.Empty,
                ClientSecret = string.Empty,
                CompanyId = string.Empty,
                CompanyName = string.Empty,
                CompanyVatNumber = string.Empty,
                UserName = string.Empty,
                ExportTrigger = ExportTrigger.OrderPaid,
                ExportFromDateUtc = DateTime.UtcNow,
                ExcludedPaymentMethods = string.Empty,
                SkipZeroTotalOrders = false,
                MaxUploadAttempts = 5,
                IssueInvoices = true,
                InvoiceDateSource = InvoiceDateSource.ExportDate,
                ShippingDateSource = ShippingDateSource.ShippedDate,
                TaxMode = TaxMode.Auto,
                DocumentLanguage = DocumentLanguage.German,
                InvoiceTitle = string.Empty,
                InvoiceHeader = string.Empty,
                InvoiceFooter = string.Empty,
                PaymentTermDays = 30,
                UseOrderCurrency = false,
                DiscountMode = DiscountMode.NegativePositions,
                ContactMode = ContactMode.PerCustomer,
                UseCompanyAsContact = true,
                ItemSyncMode = ItemSyncMode.CustomLines,
                ProductKey = ProductKey.Sku,
                ExportTaxNote = "Tax note",
                CreatePayments = true,
                MarkOrdersPaid = true,
                SyncRefunds = true,
                VoidCancelledOrders = true,
                InvoiceEmailMode = InvoiceEmailMode.None,
                AddInvoiceToOrderNotes = true,
                MarkAsSentInBexio = true,
                BexioSendSubject = string.Empty,
                BexioSendMessage = string.Empty,
                LogMode = IntegrationLogMode.All,
                LogRetentionDays = 30,
                showDebugInfo = false,
                SerialNumber = string.Empty,
                Version = PluginLog.ReleaseVersion
            });

            // The template's EmailAccountId comes from the email account settings at this point,
            // not from the Bexio settings just saved.
            await InstallMessageTemplateAsync();

            //widget
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                // Adding only when absent avoids a duplicate system name in the active widget
                // list.
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            //schedule task
            if (await _scheduleTaskService.GetTaskByTypeAsync(BexioAccountingDefaults.TaskType) == null)
            {
                // Created only if no task of this type exists. Seconds = 600 runs it every ten
                // minutes, and StopOnError = false keeps it enabled after a failed run.
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = "Bexio Accounting export",
                    Seconds = 600,
                    Type = BexioAccountingDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });
            }

            // Called after all plugin-specific setup, so a failure above leaves the plugin not
            // marked as installed.
            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Removes every locale resource whose name starts with this prefix.
            await InstallLocaleResources.UnInstallAsync("Admin.MelveVo.Plugin.Misc.BexioAccounting.");

            // A missing task is tolerated, so uninstall also works after the task was deleted by
            // hand.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(BexioAccountingDefaults.TaskType);
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);

            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            // Every template with this name is deleted, covering duplicates created outside
            // InstallMessageTemplateAsync.
            var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(BexioAccountingDefaults.InvoiceEmailTemplateName);
            foreach (var template in templates)
                await _messageTemplateService.DeleteMessageTemplateAsync(template);

            // This removes keys for the current settings properties; the sweep below also catches
            // keys that start with "BexioAccountingSettings." but no longer map to a property.
            await _settingService.DeleteSettingAsync<BexioAccountingSettings>();

            var settings = (await _settingService.GetAllSettingsAsync()).Where(setting => setting.Name.StartsWith("BexioAccountingSettings.", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (settings.Any())
                await _settingService.DeleteSettingsAsync(settings);
            // Deletes the attributes in one repository call by predicate, without loading them
            // first.
            await _genericAttributeRepository.DeleteAsync(genericAttribute => genericAttribute.Key.StartsWith(BexioAccountingDefaults.AdminPageAttributePrefix));

            // The file provider is resolved from the engine because it is not a constructor
            // dependency; the log directory is removed only if it exists.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var logsDirectoryPath = fileProvider.MapPath("~/Plugins/MelveVo.BexioAccounting/Logs");
            if (fileProvider.DirectoryExists(logsDirectoryPath))
                fileProvider.DeleteDirectory(logsDirectoryPath);

            // Runs last so the plugin is marked uninstalled only after cleanup succeeds.
            await base.UninstallAsync();
        }

        /// <summary>
        /// ISettingService is resolved from the engine here instead of using the injected field,
        /// and its instance does the load, save and cache clear.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BexioAccountingSettings>();
            // True only when the stored Version is below the release constant; an equal or newer
            // stored version skips the version bump.
            var shouldLogUpdateStart = settings.Version < PluginLog.ReleaseVersion;
            // The flag is passed through so locale updating can react to a real version step.
            await InstallLocaleResources.UpdateAsync(shouldLogUpdateStart);

            if (shouldLogUpdateStart)
            {
                settings.Version = PluginLog.ReleaseVersion;
                // Only the Version property is written, with the cache left intact;
                // ClearCacheAsync then flushes it once afterwards.
                await settingService.SaveSettingAsync(settings, setting => setting.Version, clearCache: false);
                await settingService.ClearCacheAsync();
            }

            // Runs after the stored version is brought up to date.
            await base.UpdateAsync(currentVersion, targetVersion);
        }

        #endregion Methods
    }
}
