/*
 * Serves the admin pages where a BEXiO tax mapping (store, country and customer type, mapped to a
 * BEXiO tax, account, MWST type and note) is listed, created, edited and deleted. The grid action
 * loads one page of mappings and turns each entity into a display row, resolving store, country,
 * tax and account names. The create and edit pages share one model-preparation step that fills
 * every drop-down, including the BEXiO taxes and accounts fetched live for the active store scope.
 * On save, posted values are validated for at least one mapping decision, normalized into the
 * entity and persisted before redirecting back to the list or edit page.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

/// <summary>
/// Admin backend for country/customer-aware BEXiO tax mappings.
/// </summary>
public class BexioAccountingTaxMappingController : BaseAdminController
{
    #region Fields

    /// <summary>
    /// The BEXiO service supplies the connection check plus the live tax and account lists, and the
    /// plugin instance supplies the licence message.
    /// </summary>
    private readonly IBexioAccountingService _service;
    private readonly TestDataPlugin _plugin;
    private readonly IBexioTaxMappingService _taxMappingService;
    private readonly ICountryService _countryService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of <see cref="BexioAccountingTaxMappingController"/>.
    /// </summary>
    /// <param name="bexioAccountingService">BEXiO accounting service.</param>
    /// <param name="taxMappingService">Tax mapping service.</param>
    /// <param name="countryService">Country service.</param>
    /// <param name="localizationService">Localization service.</param>
    /// <param name="notificationService">Notification service.</param>
    /// <param name="settingService">Setting service.</param>
    /// <param name="storeContext">Store context.</param>
    /// <param name="storeService">Store service.</param>
    public BexioAccountingTaxMappingController(IBexioAccountingService bexioAccountingService,
        IBexioTaxMappingService taxMappingService,
        ICountryService countryService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService,
        TestDataPlugin plugin)
    {
        _service = bexioAccountingService;
        _taxMappingService = taxMappingService;
        _countryService = countryService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
        _plugin = plugin;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds the plugin view path, e.g. "BexioAccountingTaxMapping/List" becomes
    /// "~/Plugins/MelveVo.BexioAccounting/Views/BexioAccountingTaxMapping/List.cshtml".
    /// </summary>
    private static string GetViewPath(string viewName) =>
        "~/Plugins/MelveVo.BexioAccounting/Views/" + viewName + ".cshtml";

    /// <summary>
    /// Shows the plugin's licence message as an error notification on the page being rendered, and
    /// shows nothing when the message is null or empty.
    /// </summary>
    private async Task HandleBexioLicenceCheckAsync()
    {
        string message = await _plugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message, true);
    }

    /// <summary>
    /// Maps the three known MWST type ids to a resource key suffix and any other id, including -1,
    /// to "Automatic", then returns the localized text for that key.
    /// </summary>
    private async Task<string> GetMwstTypeNameAsync(int mwstTypeId)
    {
        string mwstTypeName = mwstTypeId switch
        {
            BexioAccountingDefaults.MwstTypeIncluding => "None",
            BexioAccountingDefaults.MwstTypeExcluding => "Nu",
            BexioAccountingDefaults.MwstTypeExempt => "Ui",
            _ => "Automatic"
        };

        return await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.Fields.MwstType." + mwstTypeName);
    }

    /// <summary>
    /// Returns selectable BEXiO taxes and accounts for the active store scope, or two empty lists
    /// when the scope is not connected, so callers can treat an empty list as "nothing to choose
    /// from". The returned lists are mutable because the edit-model preparation adds entries to
    /// them.
    /// </summary>
    private async Task<(IList<SelectListItem> Taxes, IList<SelectListItem> Accounts)> PrepareElementListsAsync(bool showErrors)
    {
        int activeStoreScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        BexioAccountingSettings storeSettings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(activeStoreScope);

        if (!await _service.IsConnectedAsync(storeSettings, activeStoreScope))
            return (new List<SelectListItem>(), new List<SelectListItem>());

        var (taxes, taxError) = await _service.GetSalesTaxesAsync(storeSettings, activeStoreScope);
        var (accounts, accountError) = await _service.GetAccountsAsync(storeSettings, activeStoreScope);

        // Tax and account errors are shown only when requested, and duplicates are merged, so one
        // shared connection error appears once rather than twice.
        if (showErrors)
        {
            foreach (string error in new[] { taxError, accountError }.Where(error => !string.IsNullOrEmpty(error)).Distinct())
                _notificationService.ErrorNotification(error, true);
        }

        // Taxes without a positive id are dropped, and the rest are ordered by rate from highest
        // to lowest, with a missing rate counted as 0 and ties ordered by code. For example, rates
        // 8.1, null and 2.6 come out as 8.1, 2.6 and then the rateless tax.
        IList<SelectListItem> taxItems = taxes
            .Where(tax => tax.Id > 0)
            .OrderByDescending(tax => tax.Value.GetValueOrDefault())
            .ThenBy(tax => tax.Code)
            .Select(tax => new SelectListItem(tax.ListText, tax.Id.ToString()))
            .ToList();

        // Accounts are kept when their id is positive and IsActive is true or null, so only
        // accounts explicitly marked inactive are hidden; the rest are ordered by account number.
        IList<SelectListItem> accountItems = accounts
            .Where(account => account.Id > 0 && account.IsActive != false)
            .OrderBy(account => account.AccountNo)
            .Select(account => new SelectListItem(account.ListText, account.Id.ToString()))
            .ToList();

        return (taxItems, accountItems);
    }

    /// <summary>
    /// Fills every drop-down on the create and edit form. The model's TaxId and AccountId must
    /// already be set, because saved ids that are missing from BEXiO are added as extra options. It
    /// is also called again when a post fails validation, since the lists are not posted back.
    /// </summary>
    private async Task PrepareTaxMappingModelAsync(BexioTaxMappingModel model)
    {
        string defaultItemText = await _localizationService.GetResourceAsync("Admin.Common.Select.DefaultItemText");
        string automaticText = await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.Fields.MwstType.Automatic");

        // Store and country lists start with a "0" entry, which stands for any store or any
        // country.
        model.AvailableStores.Add(new SelectListItem(defaultItemText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        model.AvailableCountries.Add(new SelectListItem(defaultItemText, "0"));
        foreach (var country in await _countryService.GetAllCountriesAsync(showHidden: true))
            model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));

        model.AvailableCustomerTypes = (await CustomerType.Any.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        // The value -1 stands for an automatic MWST type. PopulateEntity stores -1 for any value
        // outside the known range, so this entry always matches what is saved.
        model.AvailableMwstTypes.Add(new SelectListItem(automaticText, "-1"));
        foreach (int mwstTypeId in new[] { BexioAccountingDefaults.MwstTypeIncluding, BexioAccountingDefaults.MwstTypeExcluding, BexioAccountingDefaults.MwstTypeExempt })
        {
            string mwstTypeName = await GetMwstTypeNameAsync(mwstTypeId);
            model.AvailableMwstTypes.Add(new SelectListItem(mwstTypeName, mwstTypeId.ToString()));
        }

        var (taxes, accounts) = await PrepareElementListsAsync(true);
        // The view is told the BEXiO lists are usable only when both taxes and accounts were
        // loaded, which means the scope is connected and both lists have entries.
        model.ListsAvailable = taxes.Any() && accounts.Any();

        // Keeps a saved id selectable even when BEXiO no longer returns it. For example, TaxId 42
        // missing from the list adds "42 (unknown)" so the edit form does not silently fall back
        // to automatic.
        if (model.TaxId > 0 && !taxes.Any(item => item.Value == model.TaxId.ToString()))
            taxes.Add(new SelectListItem($"{model.TaxId} (unknown)", model.TaxId.ToString()));
        if (model.AccountId > 0 && !accounts.Any(item => item.Value == model.AccountId.ToString()))
            accounts.Add(new SelectListItem($"{model.AccountId} (unknown)", model.AccountId.ToString()));

        // The automatic "0" entry is inserted after the unknown-id check so that it always heads
        // the list.
        taxes.Insert(0, new SelectListItem(automaticText, "0"));
        accounts.Insert(0, new SelectListItem(automaticText, "0"));

        model.AvailableTaxes = taxes;
        model.AvailableAccounts = accounts;
    }

    /// <summary>
    /// Builds one grid row from an entity. Store and country are looked up per row, and an id of 0
    /// or an id that no longer resolves is shown as the "any" text.
    /// </summary>
    private async Task<BexioTaxMappingModel> PrepareTaxMappingListModelAsync(BexioTaxMapping entity, string anyText, string automaticText,
        IList<SelectListItem> taxes, IList<SelectListItem> accounts)
    {
        var model = new BexioTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId,
            StoreName = entity.StoreId == 0 ? anyText : (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? anyText
        };
        model.CountryId = entity.CountryId;
        model.CountryName = entity.CountryId == 0 ? anyText : (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? anyText;
        model.CustomerTypeId = entity.CustomerTypeId;
        model.CustomerTypeName = await _localizationService.GetLocalizedEnumAsync(entity.CustomerType);
        model.TaxId = entity.TaxId;
        // Tax and account names come from the BEXiO lists passed in, falling back to the raw id
        // when the id is not listed. Ids of 0 or below are shown as automatic.
        model.TaxName = entity.TaxId > 0
            ? taxes.FirstOrDefault(item => item.Value == entity.TaxId.ToString())?.Text ?? entity.TaxId.ToString()
            : automaticText;
        model.AccountId = entity.AccountId;
        model.AccountName = entity.AccountId > 0
            ? accounts.FirstOrDefault(item => item.Value == entity.AccountId.ToString())?.Text ?? entity.AccountId.ToString()
            : automaticText;
        model.MwstTypeId = entity.MwstTypeId;
        model.MwstTypeName = await GetMwstTypeNameAsync(entity.MwstTypeId);
        model.TaxNote = entity.TaxNote;
        model.DisplayOrder = entity.DisplayOrder;
        return model;
    }

    /// <summary>
    /// Copies posted values into the entity while normalizing them. Store, country and display
    /// order are copied as posted, and the remaining fields are clamped to values the mapping
    /// accepts.
    /// </summary>
    private static void PopulateEntity(BexioTaxMapping entity, BexioTaxMappingModel model)
    {
        entity.StoreId = model.StoreId;
        entity.CountryId = model.CountryId;
        // An undefined customer type id is stored as 0.
        entity.CustomerTypeId = Enum.IsDefined(typeof(CustomerType), model.CustomerTypeId) ? model.CustomerTypeId : 0;
        // Negative tax or account ids become 0, the automatic value.
        entity.TaxId = Math.Max(0, model.TaxId);
        entity.AccountId = Math.Max(0, model.AccountId);
        // Any MWST type id from MwstTypeIncluding through MwstTypeExempt inclusive is kept, and
        // anything else, such as -1 or 99, is stored as -1 for automatic.
        entity.MwstTypeId = model.MwstTypeId is >= BexioAccountingDefaults.MwstTypeIncluding and <= BexioAccountingDefaults.MwstTypeExempt ? model.MwstTypeId : -1;
        // The note is trimmed, a null note becomes empty, and the result is cut to 400 characters.
        entity.TaxNote = CommonHelper.EnsureMaximumLength(model.TaxNote?.Trim() ?? string.Empty, 400);
        entity.DisplayOrder = model.DisplayOrder;
    }

    /// <summary>
    /// A mapping needs at least one decision: a tax, an account, an explicit MWST type or a
    /// non-blank note. For example, tax 0, account 0, MWST -1 and a note of "  " fails this check.
    /// </summary>
    private static bool HasMappingDecision(BexioTaxMappingModel model)
    {
        return model.TaxId > 0 || model.AccountId > 0 || model.MwstTypeId > -1 || !string.IsNullOrWhiteSpace(model.TaxNote);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders the grid shell with the configured page size, and the grid then loads its rows from
    /// the POST overload.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var searchModel = new BexioTaxMappingSearchModel();
        searchModel.SetGridPageSize();

        await HandleBexioLicenceCheckAsync();
        return View(GetViewPath("BexioAccountingTaxMapping/List"), searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(BexioTaxMappingSearchModel searchModel)
    {
        string anyText = await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.Fields.Any");
        string automaticText = await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.Fields.Automatic");
        // BEXiO lists are loaded once per grid request, with errors suppressed, to resolve tax and
        // account names for all rows; a disconnected scope shows raw ids instead of names.
        var (taxes, accounts) = await PrepareElementListsAsync(false);
        var mappings = await _taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);

        var model = await new BexioTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () =>
        {
            return mappings.SelectAwait(async mapping =>
                await PrepareTaxMappingListModelAsync(mapping, anyText, automaticText, taxes, accounts));
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create()
    {
        var model = new BexioTaxMappingModel();
        await PrepareTaxMappingModelAsync(model);

        await HandleBexioLicenceCheckAsync();
        return View(GetViewPath("BexioAccountingTaxMapping/Create"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create(BexioTaxMappingModel model, bool continueEditing)
    {
        // The mapping-decision rule is enforced on the server and added as a model-level error, so
        // it blocks the save together with any binding errors.
        if (!HasMappingDecision(model))
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.TaxMapping.Validation.MappingRequired"));

        if (ModelState.IsValid)
        {
            var entity = new BexioTaxMapping();
            PopulateEntity(entity, model);
            // The entity's Id is read after the insert for the continue-editing redirect, so it is
            // expected to be set by InsertAsync.
            await _taxMappingService.InsertAsync(entity);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.TaxMapping.Added"));
            return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
        }

        // On validation failure the posted model is re-prepared so its drop-downs are rebuilt
        // before the form is shown again.
        await PrepareTaxMappingModelAsync(model);
        return View(GetViewPath("BexioAccountingTaxMapping/Create"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        // An id that does not resolve to a mapping sends the user back to the list instead of
        // showing an empty form.
        var entity = await _taxMappingService.GetByIdAsync(id);
        if (entity == null)
            return RedirectToAction(nameof(List));

        // Stored values are copied into the model before preparation so that unknown tax or
        // account ids can be added to the drop-downs.
        var model = new BexioTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId,
            CountryId = entity.CountryId,
            CustomerTypeId = entity.CustomerTypeId,
            TaxId = entity.TaxId,
            AccountId = entity.AccountId,
            MwstTypeId = entity.MwstTypeId,
            TaxNote = entity.TaxNote,
            DisplayOrder = entity.DisplayOrder
        };
        await PrepareTaxMappingModelAsync(model);

        await HandleBexioLicenceCheckAsync();
        return View(GetViewPath("BexioAccountingTaxMapping/Edit"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(BexioTaxMappingModel model, bool continueEditing)
    {
        // The entity is reloaded by the posted Id. If it no longer exists, the user is redirected
        // to the list and nothing is saved.
        var entity = await _taxMappingService.GetByIdAsync(model.Id);
        if (entity == null)
            return RedirectToAction(nameof(List));

        if (!HasMappingDecision(model))
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.TaxMapping.Validation.MappingRequired"));

        if (ModelState.IsValid)
        {
            // The loaded entity is overwritten in place, so its Id is kept and only the editable
            // fields change.
            PopulateEntity(entity, model);
            await _taxMappingService.UpdateAsync(entity);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.TaxMapping.Updated"));
            return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
        }

        await PrepareTaxMappingModelAsync(model);
        return View(GetViewPath("BexioAccountingTaxMapping/Edit"), model);
    }

    /// <summary>
    /// Deletion is POST-only. An id that does not resolve redirects to the list without any
    /// notification.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _taxMappingService.GetByIdAsync(id);
        if (entity == null)
            return RedirectToAction(nameof(List));

        await _taxMappingService.DeleteAsync(entity);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.TaxMapping.Deleted"));

        return RedirectToAction(nameof(List));
    }

    #endregion
}
