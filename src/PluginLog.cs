/*
 * Holds fixed identifiers for the plugin: a release number, several system-name variants, the
 * plugin folder name and a nopCommerce reference date. The scheduled task uses SystemName to find
 * the plugin's descriptor.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Controllers;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace MelveVo.Plugin.Misc.BexioAccounting;

    public static class PluginLog
    {
        public const int ReleaseVersion = 101;
        /// <summary>
        /// This is the name the task's installation check looks up.
        /// </summary>
        public static string SystemName => "MelveVo.BexioAccounting";
        public static string SystemName2 => "MelveVo.Misc.BexioAccounting";
        public static string SystemName2All => "MelveVo.Misc.BexioAccounting.All";
        public static string SystemName3 => "Misc.BexioAccounting";
        public static string Folder => "Plugin.Misc.BexioAccounting";
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
