/*
 * Tests WebClientCredentials end to end. It checks that the user-name path reaches WCF's own
 * provider and that provider creation is traced. It also checks that tokens issued by the Sts
 * class are cached per issuer until they expire, are issued fresh when caching is off, and are
 * audited on success and on failure. One Sts instance with a one-second token lifetime serves the
 * whole class.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using MinoTia.Example;
using MinoTia.Security.Authentication;
using MinoTia.Stubs;
using Xunit;

namespace MinoTia.Tests
{
    public class WebClientCredentialsTests
    {
        static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The Sts instance is started once, when the class is first used, and each test appends
        /// its own path to this base address.
        /// </summary>
        static readonly string sts = StartSts();

        static string FreeAddress()
        {
            // Port 0 lets the operating system pick an unused port; the listener is stopped at
            // once and only the port number is kept.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        static string StartSts()
        {
            string address = FreeAddress();
            Sts.Start(address, TimeSpan.FromSeconds(1));
            return address;
        }

        // Each test asks on an issuer address of its own, since the token cache is shared.
        static SecurityTokenProvider IssuedTokenProvider(string issuer)
        {
            return Program.CreateProvider(new WebClientCredentials(), issuer);
        }

        static SecurityTokenProvider UserNameProvider(string userName)
        {
            var credentials = new WebClientCredentials();
            credentials.UserName.UserName = userName;
            credentials.UserName.Password = "secret";
            // Only TokenType is set, and the test expects a UserNameSecurityToken that carries the
            // configured user name.
            var requirement = new InitiatorServiceModelSecurityTokenRequirement { TokenType = SecurityTokenTypes.UserName };
            return credentials.CreateSecurityTokenManager().CreateSecurityTokenProvider(requirement);
        }

        static string CaptureTrace(Action action)
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            // Trace.Listeners is global, so the listener is removed in finally to keep it from
            // collecting later tests' output.
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return output.ToString();
        }

        [Fact]
        public void UserNameRequirementPassesThroughToWcfProvider()
        {
            var token = (UserNameSecurityToken)UserNameProvider("alice").GetToken(timeout);
            Assert.Equal("alice", token.UserName);
        }

        [Fact]
        public void CreateSecurityTokenProviderIsTraced()
        {
            string trace = CaptureTrace(() => UserNameProvider("bob"));
            Assert.Contains("Entry WebClientCredentialsSecurityTokenManager.CreateSecurityTokenProvider", trace);
            Assert.Contains("Exit WebClientCredentialsSecurityTokenManager.CreateSecurityTokenProvider", trace);
        }

        [Fact]
        public void IssuedTokenIsCachedUntilItExpires()
        {
            SecurityToken first = IssuedTokenProvider(sts + "cache").GetToken(timeout);
            Assert.Same(first, IssuedTokenProvider(sts + "cache").GetToken(timeout));
            // 1.5 s exceeds the 1 s lifetime given to Sts, so the first token has expired and the
            // next request must reach the STS, which gives a later ValidTo.
            Thread.Sleep(1500);
            SecurityToken renewed = IssuedTokenProvider(sts + "cache").GetToken(timeout);
            Assert.NotSame(first, renewed);
            Assert.True(renewed.ValidTo > first.ValidTo);
        }

        [Fact]
        public void WithoutCachingEachRequestIsIssued()
        {
            var provider = (IssuedSecurityTokenProvider)IssuedTokenProvider(sts + "nocache");
            // With caching off, each GetToken is expected to call the STS, so two calls give two
            // distinct token objects.
            provider.CacheIssuedTokens = false;
            Assert.NotSame(provider.GetToken(timeout), provider.GetToken(timeout));
        }

        [Fact]
        public void IssueAndFailedIssueAreAudited()
        {
            Assert.Contains("outcome=Success", CaptureTrace(() => IssuedTokenProvider(sts + "audit").GetToken(timeout)));
            // FreeAddress returns a port where nothing listens, so issuing fails and the test
            // expects a SeriousFailure audit line.
            string failed = CaptureTrace(() => Assert.ThrowsAny<Exception>(() => IssuedTokenProvider(FreeAddress()).GetToken(timeout)));
            Assert.Contains("outcome=SeriousFailure", failed);
        }
    }
}
