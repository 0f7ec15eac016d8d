// Stand-in for nopCommerce: Nop.Services.Localization (locale resources, localized properties, languages) over the database.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    /// <summary>
    /// Here storeId is ignored, so every language is returned for any store. nopCommerce keeps only
    /// the languages mapped to that store when storeId is above zero.
    /// </summary>
    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        await _languageRepository.GetAllAsync(query => query.Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));

    public virtual async Task<Language> GetLanguageByIdAsync(int languageId) => await _languageRepository.GetByIdAsync(languageId);
}

public partial class LocalizedEntityService : ILocalizedEntityService
{
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

    public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
    {
        _localizedPropertyRepository = localizedPropertyRepository;
    }

    /// <summary>Saves the value for the language; an empty value deletes it (as nopCommerce)</summary>
    public virtual async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
        where T : BaseEntity, ILocalizedEntity
    {
        var localeKeyGroup = entity.GetType().Name;
        // A selector that is not a member access fails here with an InvalidCastException.
        // nopCommerce checks the expression body first and throws an ArgumentException.
        var localeKey = ((MemberExpression)keySelector.Body).Member.Name;
        var property = (await _localizedPropertyRepository.GetAllAsync(query => query.Where(item => item.LanguageId == languageId
            && item.EntityId == entity.Id && item.LocaleKeyGroup == localeKeyGroup && item.LocaleKey == localeKey))).FirstOrDefault();

        if (property != null && string.IsNullOrEmpty(localeValue))
            await _localizedPropertyRepository.DeleteAsync(property);
        else if (property != null)
        {
            property.LocaleValue = localeValue;
            await _localizedPropertyRepository.UpdateAsync(property);
        }
        else if (!string.IsNullOrEmpty(localeValue))
            await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                EntityId = entity.Id, LanguageId = languageId, LocaleKeyGroup = localeKeyGroup, LocaleKey = localeKey, LocaleValue = localeValue
            });
    }
}

/// <summary>
/// Locale resources are LocaleStringResource rows per language, matched case-insensitively; a missing key reads back as the key.
/// The working language is the first published language.
/// </summary>
public partial class LocalizationService : ILocalizationService
{
    private static readonly CacheKey _resourcesCacheKey = new("Nop.lsr.all.{0}", "Nop.lsr.");

    private readonly ILanguageService _languageService;
    private readonly IRepository<LocaleStringResource> _lsrRepository;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly NopDataProvider _dataProvider;
    private readonly IStaticCacheManager _staticCacheManager;

    public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> lsrRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository, NopDataProvider dataProvider, IStaticCacheManager staticCacheManager)
    {
        _languageService = languageService;
        _lsrRepository = lsrRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _dataProvider = dataProvider;
        _staticCacheManager = staticCacheManager;
    }

    protected virtual async Task<int> GetWorkingLanguageIdAsync() => (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

    protected virtual async Task<IDictionary<string, string>> GetAllResourceValuesAsync(int languageId) =>
        await _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(_resourcesCacheKey, languageId), async () =>
            (IDictionary<string, string>)(await _lsrRepository.GetAllAsync(query => query.Where(lsr => lsr.LanguageId == languageId)))
                .GroupBy(lsr => lsr.ResourceName.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().ResourceValue));

    public virtual async Task<string> GetResourceAsync(string resourceKey) =>
        await GetResourceAsync(resourceKey, await GetWorkingLanguageIdAsync());

    public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool returnEmptyIfNotFound = false)
    {
        resourceKey = resourceKey?.Trim() ?? string.Empty;
        var resources = await GetAllResourceValuesAsync(languageId);
        if (resources.TryGetValue(resourceKey.ToLowerInvariant(), out var value) && !string.IsNullOrEmpty(value))
            return value;

        return returnEmptyIfNotFound ? string.Empty : resourceKey;
    }

    /// <summary>The resource "Enums.{enum type}.{member}", else the member name</summary>
    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("T must be an enumerated type");

        var result = await GetResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}", await GetWorkingLanguageIdAsync(), true);
        // With no resource, this stub returns the member name exactly as written, while
        // nopCommerce splits the name into separate words at its capitals.
        return string.IsNullOrEmpty(result) ? enumValue.ToString() : result;
    }

    /// <summary>The LocalizedProperty value for the language when there is one, else the entity's own property value</summary>
    public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity, ILocalizedEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");

        var language = languageId ?? await GetWorkingLanguageIdAsync();
        // This stub looks up a localized value whenever the language id is above zero.
        // nopCommerce, by default, reads localized values only when at least two languages are
        // published.
        if (language > 0)
        {
            var keyGroup = entity.GetType().Name;
            var value = (await _localizedPropertyRepository.GetAllAsync(query => query.Where(item => item.LanguageId == language
                && item.EntityId == entity.Id && item.LocaleKeyGroup == keyGroup && item.LocaleKey == property.Name))).FirstOrDefault()?.LocaleValue;
            if (!string.IsNullOrEmpty(value) && TypeDescriptor.GetConverter(typeof(TPropType)) is { } converter && converter.CanConvertFrom(typeof(string)))
                return (TPropType)converter.ConvertFromInvariantString(value);
        }

        return keySelector.Compile()(entity);
    }

    /// <summary>Adds or updates the resources for every language</summary>
    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        var languageIds = (await _languageService.GetAllLanguagesAsync(showHidden: true)).Select(language => language.Id).ToList();

        var existing = (await _lsrRepository.GetAllAsync(query => query.Where(lsr => languageIds.Contains(lsr.LanguageId))))
            .GroupBy(lsr => (lsr.LanguageId, lsr.ResourceName.ToLowerInvariant())).ToDictionary(group => group.Key, group => group.First());

        //one transaction: a plug-in installs hundreds of resources
        await using var dataConnection = _dataProvider.CreateDataConnection();
        await using var transaction = await dataConnection.BeginTransactionAsync();
        foreach (var id in languageIds)
        {
            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue((id, name.ToLowerInvariant()), out var lsr))
                {
                    lsr.ResourceValue = value;
                    await dataConnection.UpdateAsync(lsr);
                }
                else
                    await dataConnection.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
            }
        }

        await transaction.CommitAsync();
        await _staticCacheManager.RemoveByPrefixAsync("Nop.lsr.");
    }

    /// <summary>Deletes the resources whose name starts with the prefix, for every language</summary>
    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
    {
        var prefix = resourceNamePrefix.ToLowerInvariant();
        await _lsrRepository.DeleteAsync(lsr => lsr.ResourceName.ToLower().StartsWith(prefix));
        await _staticCacheManager.RemoveByPrefixAsync("Nop.lsr.");
    }
}
