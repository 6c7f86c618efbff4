/*
 * Extends WCF's ClientCredentials so that channels using it get their tokens from a
 * WebClientCredentialsSecurityTokenManager instead of the default manager. Each call to
 * CreateSecurityTokenManager builds a new manager over this instance.
 */
using System;
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authentication
{
    public class WebClientCredentials : ClientCredentials
    {
        public WebClientCredentials() { }

        /// <summary>
        /// The base copy constructor carries the standard credential settings, such as user name
        /// and certificates, over to the clone.
        /// </summary>
        protected WebClientCredentials(WebClientCredentials other)
            : base(other) { }

        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                return new WebClientCredentialsSecurityTokenManager(this);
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
        /// Clone calls this method. Without the override, a cloned object would be of the base type
        /// and would build WCF's default manager instead of the custom one.
        /// </summary>
        protected override ClientCredentials CloneCore()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                return new WebClientCredentials(this);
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
