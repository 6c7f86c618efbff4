/*
 * Plugs the caching token provider into WCF client credentials. When WCF asks for a provider for
 * an issued token, the base class builds the usual provider and it is wrapped in a
 * CacheIssuedSecurityTokenProvider. Requests for any other kind of token receive the base provider
 * unchanged.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security.Tokens;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authentication
{
    public class WebClientCredentialsSecurityTokenManager : ClientCredentialsSecurityTokenManager
    {
        public WebClientCredentialsSecurityTokenManager(ClientCredentials parent)
            : base(parent) { }

        public override SecurityTokenProvider CreateSecurityTokenProvider(SecurityTokenRequirement tokenRequirement)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // For issued-token requirements, the base result is cast to
                // IssuedSecurityTokenProvider. Each call creates a new wrapper, which opens its
                // inner provider in its constructor.
                if (IsIssuedSecurityTokenRequirement(tokenRequirement))
                {
                    IssuedSecurityTokenProvider innerProvider = (IssuedSecurityTokenProvider)base.CreateSecurityTokenProvider(tokenRequirement);
                    return new CacheIssuedSecurityTokenProvider(innerProvider);
                }

                // Every other requirement is handled entirely by the base class.
                return base.CreateSecurityTokenProvider(tokenRequirement);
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
