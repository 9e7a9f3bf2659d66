/*
 * Data carriers passed between the API client, its callers and the tests, plus the exception the
 * client throws. Apart from that exception's flag they hold no logic.
 */
using System;
using System.Collections.Generic;

namespace RenroRel
{
    /// <summary>
    /// The saved sign-in. SessionStore writes and reads it with JavaScriptSerializer, so the
    /// member names are the JSON names.
    /// </summary>
    internal sealed class SessionRecord
    {
        public int user_id { get; set; }
        public string username { get; set; }
        public string access_token { get; set; }
        public string portal_url { get; set; }
    }

    internal sealed class UserProfile
    {
        internal int Id { get; set; }
        internal string Username { get; set; }
        internal string Email { get; set; }
        internal string Group { get; set; }
        internal long Quota { get; set; }
        internal long UsedQuota { get; set; }
        internal long RequestCount { get; set; }
    }

    internal sealed class TokenInfo
    {
        internal int Id { get; set; }
        internal int Status { get; set; }
        internal string Name { get; set; }
        internal string Group { get; set; }
    }

    internal sealed class ModelPricingInfo
    {
        internal string ModelName { get; set; }
        internal double InputPrice { get; set; }
        internal double OutputPrice { get; set; }
        internal double CachePrice { get; set; }
        internal double GroupRatio { get; set; }
        internal double UserDiscountRatio { get; set; }
        internal bool HasCachePrice { get; set; }
        internal string Group { get; set; }
    }

    /// <summary>
    /// The result of one account load. In the tests, two loads for the same login give the same
    /// ApiKey, under a token named BELVILIX API Desktop in group auto. QuotaPerUnit comes back as
    /// 500000 when the portal reports 0.
    /// </summary>
    internal sealed class AccountSnapshot
    {
        internal UserProfile Profile { get; set; }
        internal string ApiKey { get; set; }
        internal string TokenName { get; set; }
        internal string TokenGroup { get; set; }
        internal double QuotaPerUnit { get; set; }
        internal List<ModelPricingInfo> Pricing { get; set; }
        internal string PricingError { get; set; }
    }

    internal sealed class PptLeaseInfo
    {
        internal string JobId { get; set; }
        internal string PackageUrl { get; set; }
        internal string PackageSha256 { get; set; }
        internal string PackageKey { get; set; }
        internal string PackageIv { get; set; }
        internal string PackageVersion { get; set; }
        internal string ExpiresAt { get; set; }
    }

    internal sealed class BelvilixApiException : Exception
    {
        internal BelvilixApiException(string message, bool isAuthenticationFailure)
            : base(message)
        {
            IsAuthenticationFailure = isAuthenticationFailure;
        }

        /// <summary>
        /// True when the failure is about sign-in rather than the service's own answer. In the
        /// tests, a PPT lease asked for before any login sets it, while the PPT service's 403
        /// refusal after login leaves it false.
        /// </summary>
        internal bool IsAuthenticationFailure { get; private set; }
    }
}
