/*
 * Supplies per-language texts, cultures and formats for exported invoices and credit notes.
 * Normalize reduces any language code to a short lowercase form or a fallback, and Get, FormatDate
 * and GetCulture all run their input through it before choosing. Get looks a key up in a
 * case-insensitive table of four-text tuples and picks one slot by the normalized code. Format
 * pairs that text with the culture from GetCulture, while FormatRate ignores language entirely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Localizable texts inserted into exported Bexio documents (invoices and credit
/// notes). The texts are held in a built-in table with one entry per language;
/// an unknown language falls back to the default one.
/// </summary>
public static class BexioDocumentTexts
{
    /// <summary>Document lines.</summary>
    public const string Shipping = "Shipping";
    /// <summary>
    /// Each key's value equals its name, so when Get finds no table entry for one, the word itself
    /// is returned as the text.
    /// </summary>
    public const string PaymentFee = "PaymentFee";
    public const string CheckoutAttributes = "CheckoutAttributes";
    public const string Discount = "Discount";
    public const string OrderDiscount = "OrderDiscount";
    public const string GiftCard = "GiftCard";
    public const string RewardPoints = "RewardPoints";
    public const string Rounding = "Rounding";

    /// <summary>Bexio article.</summary>
    public const string ArticleNumber = "ArticleNumber";
    public const string OrderOf = "OrderOf";

    /// <summary>Document-level texts.</summary>
    public const string InvoiceNote = "InvoiceNote";
    public const string PdfPrefix = "PdfPrefix";
    public const string CreditPdfPrefix = "CreditPdfPrefix";
    public const string ExportNote = "ExportNote";

    /// <summary>Texts used when sending documents from Bexio.</summary>
    public const string BexioSendSubject = "BexioSendSubject";
    public const string BexioSendMessage = "BexioSendMessage";

    /// <summary>Keys read by the service.</summary>
    public const string Invoice = "Invoice";
    public const string CreditNote = "CreditNote";
    public const string Difference = "Difference";

    /// <summary>Language code of English documents.</summary>
    public const string LanguageEnglish = "en";

    /// <summary>
    /// Reduces a language code to its two-letter form; unsupported languages
    /// fall back to the default language.
    /// </summary>
    public static string Normalize(string language)
    {
        // Null becomes empty before trimming, and the result is lowercased and cut to two
        // characters, so " FR-CA " becomes "fr".
        var code = (language ?? string.Empty).Trim().ToLowerInvariant();
        if (code.Length > 2)
            code = code.Substring(0, 2);

        // Only three codes are accepted; any other code, including a truncated one, is replaced by
        // the fallback code on the next line.
        var supported = code == c.a("", 62835) || code == c.a("", 62059) || code == c.a("", 59974);
        if (!supported)
            return c.a("", 62145);

        return code;
    }

    /// <summary>Returns the text for the key in the given language, or the key itself when it is unknown.</summary>
    public static string Get(string language, string key)
    {
        // The lookup ignores case, so "shipping" finds the Shipping entry; an unknown key comes
        // back unchanged whatever the language.
        if (!Texts.TryGetValue(key, out var texts))
            return key;

        var normalized = Normalize(language);
        // Each of the three codes selects one tuple slot; any other normalized code reaches the
        // fourth slot.
        if (normalized == c.a("", 62413))
            return texts.Item1;
        if (normalized == c.a("", 62775))
            return texts.Item2;
        if (normalized == c.a("", 60836))
            return texts.Item3;

        return texts.Item4;
    }

    public static string Format(string language, string key, params object[] args)
    {
        // The culture governs numbers and dates in the placeholders; string.Format throws
        // FormatException if the text refers to an index beyond args.
        return string.Format(GetCulture(language), Get(language, key), args);
    }

    public static string FormatDate(string language, DateTime date)
    {
        // One code gets its own date pattern and every other code shares the second; the invariant
        // culture keeps separators out of the thread's culture.
        return date.ToString(Normalize(language) == c.a("", 62772) ? c.a("", 61392) : c.a("", 61105), CultureInfo.InvariantCulture);
    }

    public static string FormatRate(decimal rate)
    {
        // The invariant culture fixes the decimal separator, so the rate text does not change with
        // the server's culture before the suffix is appended.
        return rate.ToString(c.a("", 60119), CultureInfo.InvariantCulture) + c.a("", 60300);
    }

    public static CultureInfo GetCulture(string language)
    {
        try
        {
            string cultureName;
            var normalized = Normalize(language);
            // Three codes map to specific culture names, and everything else, including the
            // fallback from Normalize, takes the last name.
            if (normalized == c.a("", 63229))
                cultureName = c.a("", 62567);
            else if (normalized == c.a("", 57854))
                cultureName = c.a("", 61856);
            else if (normalized == c.a("", 63685))
                cultureName = c.a("", 58274);
            else
                cultureName = c.a("", 60316);

            // GetCultureInfo throws CultureNotFoundException for a name the runtime lacks, and the
            // catch then returns the invariant culture, so callers always receive a culture.
            return CultureInfo.GetCultureInfo(cultureName);
        }
        catch
        {
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// Maps each key to four texts: slots one to three serve the codes tested in Get and slot four
    /// serves every other code; keys compare without case.
    /// </summary>
    private static readonly Dictionary<string, (string, string, string, string)> Texts =
        new Dictionary<string, (string, string, string, string)>(StringComparer.InvariantCultureIgnoreCase)
        {
            // Index initializers overwrite rather than throw, so a repeated key keeps its last
            // tuple; here the fourth text comes from the same call as the key.
            [c.a("", 61487)] = (c.a("", 59334), c.a("", 59981), c.a("", 62299), c.a("", 61487)),
            [c.a("", 59178)] = (c.a("", 57574), c.a("", 61193), c.a("", 60476), c.a("", 60654)),
            [c.a("", 58513)] = (c.a("", 58680), c.a("", 58023), c.a("", 57909), c.a("", 59957)),
            [c.a("", 61702)] = (c.a("", 63663), c.a("", 61835), c.a("", 58208), c.a("", 61702)),
            [c.a("", 59154)] = (c.a("", 63044), c.a("", 62259), c.a("", 62775), c.a("", 59109)),
            [c.a("", 60315)] = (c.a("", 59651), c.a("", 60749), c.a("", 60633), c.a("", 62171)),
            [c.a("", 60055)] = (c.a("", 58701), c.a("", 62764), c.a("", 60449), c.a("", 63011)),
            [c.a("", 58837)] = (c.a("", 63104), c.a("", 58463), c.a("", 60767), c.a("", 58837)),
            [c.a("", 60371)] = (c.a("", 62553), c.a("", 63104), c.a("", 57747), c.a("", 61890)),
            [c.a("", 58609)] = (c.a("", 62401), c.a("", 60134), c.a("", 63035), c.a("", 61033)),
            [c.a("", 57957)] = (c.a("", 62509), c.a("", 57651), c.a("", 61438), c.a("", 61738)),
            [c.a("", 62460)] = (c.a("", 63199), c.a("", 63293), c.a("", 60127), c.a("", 62747)),
            [c.a("", 59113)] = (c.a("", 63339), c.a("", 59333), c.a("", 62261), c.a("", 62171)),
            [c.a("", 59996)] = (c.a("", 60454), c.a("", 62867), c.a("", 58596), c.a("", 59318)),
            [c.a("", 58673)] = (c.a("", 57744), c.a("", 62956), c.a("", 63655), c.a("", 61491)),
            [c.a("", 57519)] = (c.a("", 60785), c.a("", 58889), c.a("", 58274), c.a("", 62370))
        };
}
