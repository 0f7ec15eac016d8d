using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Holds the credentials and store data used to connect to the bexio API.
    /// </summary>
    public class BexioConnection
    {
        #region Properties

        public int StoreId { get; set; }
        public ConnectionMode Mode { get; set; }
        public string AccessToken { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RefreshToken { get; set; }
        public string CompanyId { get; set; }
        public int UserId { get; set; }
        public Func<string, Task> SaveRefreshTokenAsync { get; set; }
        public bool AllowContactCreation { get; set; } = true;
        public static string OAuthScopes => BexioAccountingDefaults.Scope;
        public bool CanAuthorize => Mode == ConnectionMode.OAuth
            ? HasAppCredentials && !string.IsNullOrWhiteSpace(RefreshToken)
            : !string.IsNullOrWhiteSpace(AccessToken);
        public bool HasAppCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
        public string RateLimitKey => string.IsNullOrWhiteSpace(CompanyId)
            ? GetHash(Mode == ConnectionMode.OAuth ? ClientId + ":" + RefreshToken : AccessToken)
            : $"company:{CompanyId.Trim()}";
        
        /// <summary>
        /// Computes a stable hash from the supplied text.
        /// </summary>
        /// <param name="text">Text to hash.</param>
        /// <returns>The computed hash value.</returns>
        public static string GetHash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text?.Trim() ?? string.Empty))).Substring(0, 32);
        
        /// <summary>
        /// Gets the token expiry.
        /// </summary>
        /// <param name="settings">Settings containing the stored access token and expiry data.</param>
        /// <remarks>
        /// Stores saved before OAuth support must be treated as expiring after bexio's 60-day token lifetime.
        /// When no usable token exists, the returned value is <see langword="null"/>.
        /// </remarks>
        /// <returns>The <see cref="DateTime"/>.</returns>
        public static DateTime? GetTokenExpiresOnUtc(BexioAccountingSettings settings) => settings is null || string.IsNullOrWhiteSpace(settings.AccessToken) ? null : settings.TokenExpiresOnUtc ?? settings.TokenSavedOnUtc?.AddDays(BexioAccountingDefaults.TokenLifetimeDays);
        #endregion
    }
}
