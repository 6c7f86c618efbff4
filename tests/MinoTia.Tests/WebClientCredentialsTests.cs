using System;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.ServiceModel.Security.Tokens;
using MinoTia.Security.Authentication;
using Xunit;

namespace MinoTia.Tests
{
    public class WebClientCredentialsTests
    {
        static SecurityTokenProvider UserNameProvider(string userName)
        {
            var credentials = new WebClientCredentials();
            credentials.UserName.UserName = userName;
            credentials.UserName.Password = "secret";
            var requirement = new InitiatorServiceModelSecurityTokenRequirement { TokenType = SecurityTokenTypes.UserName };
            return credentials.CreateSecurityTokenManager().CreateSecurityTokenProvider(requirement);
        }

        [Fact]
        public void UserNameRequirementPassesThroughToWcfProvider()
        {
            var token = (UserNameSecurityToken)UserNameProvider("alice").GetToken(TimeSpan.FromSeconds(5));
            Assert.Equal("alice", token.UserName);
        }

        [Fact]
        public void CreateSecurityTokenProviderIsTraced()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                UserNameProvider("bob");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Entry WebClientCredentialsSecurityTokenManager.CreateSecurityTokenProvider", output.ToString());
            Assert.Contains("Exit WebClientCredentialsSecurityTokenManager.CreateSecurityTokenProvider", output.ToString());
        }
    }
}
