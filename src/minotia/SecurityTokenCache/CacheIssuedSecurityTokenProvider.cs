/*
 * Wraps a WCF issued-token provider so that issued tokens can be reused across calls instead of
 * being requested from the issuer every time. The constructor copies the inner provider's settings
 * onto itself and opens the inner provider. GetTokenCore looks up a token keyed by the issuer URI
 * and asks the inner provider only when none is stored or the stored one has expired. When the
 * AuditProtocol setting allows it, each fresh request is written to the audit trail as a login
 * success or failure. The finalizer closes the inner provider opened by the constructor.
 */
using System;
using System.ServiceModel.Security;
using System.ServiceModel;
using System.ServiceModel.Security.Tokens;
using System.IdentityModel.Tokens;
using System.Xml;
using MinoTia.Security.Audit;
using System.Reflection;
using MinoTia.Tracing;
using System.Security.Permissions;
using System.Security.Authentication;

namespace MinoTia.Security.Authentication
{
    /// <summary>
    /// Only fetching and caching is overridden; token issuance itself is delegated to the wrapped
    /// provider.
    /// </summary>
    public class CacheIssuedSecurityTokenProvider : IssuedSecurityTokenProvider
    {
        /// <summary>
        /// Does the real token request; it is opened in the constructor and closed only in the
        /// finalizer.
        /// </summary>
        IssuedSecurityTokenProvider innerProvider;
        /// <summary>
        /// False unless the constructor reads an AuditProtocol value other than "none"; it gates
        /// both the success and the failure audit entries in GetTokenCore.
        /// </summary>
        private bool isAuditEnabled;

        public CacheIssuedSecurityTokenProvider(IssuedSecurityTokenProvider innerProvider)
        {
            DateTime start = DateTime.UtcNow;
            // Entry and exit are traced around every method here; the exit call sits in a finally
            // block so it is logged even when the body throws.
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // Any value other than "none", in any casing, turns auditing on. If reading the
                // setting throws, the empty catch leaves the field at its default of false.
                isAuditEnabled = !(
                    Minotia.Configuration.ConfigurationManager.ServiceAppSettings["AuditProtocol"].Equals("none", StringComparison.InvariantCultureIgnoreCase));
            }
            catch { }
            try
            {
                this.innerProvider = innerProvider;

                // Copying CacheIssuedTokens decides which branch GetTokenCore takes; the other
                // values make this wrapper report the same configuration as the provider it wraps.
                this.CacheIssuedTokens = innerProvider.CacheIssuedTokens;
                this.IdentityVerifier = innerProvider.IdentityVerifier;
                this.IssuedTokenRenewalThresholdPercentage = innerProvider.IssuedTokenRenewalThresholdPercentage;
                this.IssuerAddress = innerProvider.IssuerAddress;
                this.IssuerBinding = innerProvider.IssuerBinding;
                // The behavior and request-parameter collections are copied item by item into this
                // provider's own collections rather than assigned.
                foreach (var behavior in innerProvider.IssuerChannelBehaviors)
                {
                    this.IssuerChannelBehaviors.Add(behavior);
                }
                this.KeyEntropyMode = innerProvider.KeyEntropyMode;
                this.MaxIssuedTokenCachingTime = innerProvider.MaxIssuedTokenCachingTime;
                this.MessageSecurityVersion = innerProvider.MessageSecurityVersion;
                this.SecurityAlgorithmSuite = innerProvider.SecurityAlgorithmSuite;
                this.SecurityTokenSerializer = innerProvider.SecurityTokenSerializer;
                this.TargetAddress = innerProvider.TargetAddress;
                foreach (XmlElement element in innerProvider.TokenRequestParameters)
                {
                    this.TokenRequestParameters.Add(element);
                }
                // The inner provider is opened here because GetTokenCore calls its GetToken
                // directly and never opens it.
                innerProvider.Open();
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// With caching on, a stored token is returned while it is still valid, and otherwise a new
        /// one is fetched, audited and stored. With caching off, every call goes straight to the
        /// inner provider with no audit.
        /// </summary>
        protected override SecurityToken GetTokenCore(TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                SecurityToken securityToken = null;
                if (this.CacheIssuedTokens)
                {
                    // Both the lookup and the later store use innerProvider.IssuerAddress.Uri as
                    // the key, so a token stored under one issuer URI is found by any later lookup
                    // under the same URI.
                    securityToken = TokenCacheHelper.GetToken(innerProvider.IssuerAddress.Uri);
                    // If not in cache let's get a new token
                    if (securityToken == null || !IsServiceTokenTimeValid(securityToken))
                    {
                        try
                        {
                            securityToken = innerProvider.GetToken(timeout);
                            if (isAuditEnabled)
                            {
                                try
                                {
                                    // The login is recorded against the current thread principal's
                                    // identity name. Any exception from auditing is only traced,
                                    // so a working token is still returned and cached.
                                    AuditTrailHelper.LogUserLogin(System.Threading.Thread.CurrentPrincipal.Identity.Name, Security.Audit.Message.EventIdentificationTypeEventOutcomeIndicator.Success, Security.Audit.CodeSystem.SrvID.Security);
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Trace.WriteLine(ex);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            if (isAuditEnabled)
                            {
                                try
                                {
                                    // A failure whose message is "Cancelled" in any casing is not
                                    // audited; the prompts in CredUI throw exactly that message
                                    // when the credential prompt returns its cancelled code.
                                    if (!exception.Message.ToUpper().Equals("CANCELLED"))
                                    {
                                        AuditTrailHelper.LogUserLogin(System.Threading.Thread.CurrentPrincipal.Identity.Name, Security.Audit.Message.EventIdentificationTypeEventOutcomeIndicator.SeriousFailure, Security.Audit.CodeSystem.SrvID.Security);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Trace.WriteLine(ex);
                                }
                            }
                            // The failure is rethrown after auditing, so nothing is stored in the
                            // cache and the caller sees the error.
                            throw exception;
                        }
                        // Reached only after a successful fetch; it replaces a missing or expired
                        // entry for this issuer.
                        TokenCacheHelper.AddToken(innerProvider.IssuerAddress.Uri, securityToken);
                    }
                }
                else
                {
                    // Without caching, nothing is looked up, stored or audited.
                    securityToken = innerProvider.GetToken(timeout);
                }
                return securityToken;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// A token counts as valid up to and including its ValidTo instant. For example, with
        /// ValidTo at 10:00:00 UTC, a check at exactly 10:00:00 returns true and one at 10:00:01
        /// returns false, which makes GetTokenCore fetch again. ToUniversalTime keeps both sides of
        /// the comparison in UTC.
        /// </summary>
        private bool IsServiceTokenTimeValid(SecurityToken serviceToken)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                return DateTime.UtcNow <= serviceToken.ValidTo.ToUniversalTime();
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Closes the inner provider that the constructor opened. This happens only when the
        /// wrapper is finalized, because no Close override is shown here.
        /// </summary>
        ~CacheIssuedSecurityTokenProvider()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                innerProvider.Close();
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
    }
}
