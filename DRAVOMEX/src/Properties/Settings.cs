/*
 * Supplies the application-scoped addresses of the sign-in service. Each is read by key through
 * ApplicationSettingsBase, and the attribute default is used when configuration gives no value.
 * The SOAP client takes its endpoint from DRAVOMEX_SSOWS_SSOWS.
 */
using System.Configuration;

namespace DRAVOMEX.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance, so concurrent reads through Default are
        /// serialised.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("localhost")]
        public string SSO_HOST
        {
            get { return (string)this["SSO_HOST"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:8090/")]
        public string SSO_BASE_URL
        {
            get { return (string)this["SSO_BASE_URL"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("http://localhost:8090/SSOWS.asmx")]
        public string DRAVOMEX_SSOWS_SSOWS
        {
            get { return (string)this["DRAVOMEX_SSOWS_SSOWS"]; }
        }
    }
}
