/*
 * Keeps one security token per issuer address in a process-wide dictionary, so every caller that
 * asks about the same Uri sees the same token. Lookups and replacements are thread-safe through
 * ConcurrentDictionary. Tokens are returned exactly as stored, with no check of their validity
 * period.
 */
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authentication
{
    static class TokenCacheHelper
    {
        static readonly ConcurrentDictionary<Uri, SecurityToken> tokens = new ConcurrentDictionary<Uri, SecurityToken>();

        public static SecurityToken GetToken(Uri issuer)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                SecurityToken token;
                // A missing issuer leaves token as null, and the method returns that null instead
                // of throwing.
                tokens.TryGetValue(issuer, out token);
                return token;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        public static void AddToken(Uri issuer, SecurityToken token)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // The indexer adds or overwrites, so a newer token for the same issuer replaces
                // the old one.
                tokens[issuer] = token;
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
