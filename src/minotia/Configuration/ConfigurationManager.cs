/*
 * Exposes the application's appSettings under the project's own namespace by forwarding each read
 * to System.Configuration.
 */
using System.Collections.Specialized;

namespace Minotia.Configuration
{
    public static class ConfigurationManager
    {
        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }
    }
}
