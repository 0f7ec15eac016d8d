// Stand-in for nopCommerce: the enum ToSelectListAsync extension, in Nop.Services and the two namespaces the plug-in imports it from.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumSelectListExtensions
    {
        /// <summary>One item per enum value: Text = localized enum name (the enum name without an engine), Value = int value.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

            var localizationService = EngineContext.Current?.Resolve<ILocalizationService>();
            var values = new List<object>();
            // Every value of the enum is listed: this stub takes no valuesToExclude or
            // useLocalization arguments, unlike nopCommerce's ToSelectListAsync, which has both.
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(value);
                var name = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
                values.Add(new { ID = id, Name = name });
            }

            return new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }
}

namespace Nop.Services.Extensions
{
    public static class SelectListExtensions
    {
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct =>
            EnumSelectListExtensions.ToSelectListAsync(enumObj, markCurrentAsSelected);
    }
}

namespace Nop.Web.Framework.Extensions
{
    public static class SelectListExtensions
    {
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct =>
            Nop.Services.EnumSelectListExtensions.ToSelectListAsync(enumObj, markCurrentAsSelected);
    }
}
