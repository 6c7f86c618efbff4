// The library's example: asks the STS that the setting "Issuer" names for a token through WebClientCredentials,
// as WCF does for an issued-token binding. Usage: mono Example.exe <requests> <pause in seconds>
using System;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using MinoTia.Security.Authentication;

namespace MinoTia.Example
{
    public static class Program
    {
        static void Main(string[] args)
        {
            // A missing Issuer setting gives null, which the EndpointAddress constructor rejects
            // before any request is sent.
            SecurityTokenProvider provider = CreateProvider(new WebClientCredentials(), ConfigurationManager.AppSettings["Issuer"]);
            SecurityToken previous = null;
            for (int i = 0; i < int.Parse(args[0]); i++)
            {
                // The pause falls only between requests, so 3 requests with a 2-second pause sleep
                // about 4 seconds in all.
                if (i > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1])));
                // The cast holds only while the requirement asks for a SecurityContext token.
                var token = (SecurityContextSecurityToken)provider.GetToken(TimeSpan.FromSeconds(30));
                // Reference equality shows whether the provider handed back a cached token instead
                // of a freshly issued one.
                Console.WriteLine("token {0}, valid to {1:o}, {2}", token.ContextId, token.ValidTo, token == previous ? "the same as before" : "new");
                previous = token;
            }
        }

        // The requirement WCF builds for an issued-token binding; no service is called here, so the issuer stands as target.
        public static SecurityTokenProvider CreateProvider(ClientCredentials credentials, string issuer)
        {
            var requirement = new InitiatorServiceModelSecurityTokenRequirement
            {
                TokenType = ServiceModelSecurityTokenTypes.SecurityContext,
                IssuerAddress = new EndpointAddress(issuer),
                IssuerBinding = new BasicHttpBinding(),
                TargetAddress = new EndpointAddress(issuer),
                SecurityAlgorithmSuite = SecurityAlgorithmSuite.Default
            };
            requirement.Properties[ServiceModelSecurityTokenRequirement.IssuedSecurityTokenParametersProperty] = new IssuedSecurityTokenParameters();
            requirement.Properties[ServiceModelSecurityTokenRequirement.MessageSecurityVersionProperty] = MessageSecurityVersion.Default;
            return credentials.CreateSecurityTokenManager().CreateSecurityTokenProvider(requirement);
        }
    }
}
