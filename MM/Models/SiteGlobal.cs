using System;
using System.Web.Configuration;

namespace MM.Models
{
    /// <summary>
    /// The site's settings, read through from the appSettings of its Web.config
    /// </summary>
    public static class SiteGlobal
    {
        /// <summary>
        /// Convert.ToBoolean gives false for null, accepts "True" or "False" in any case, and
        /// throws FormatException for any other text.
        /// </summary>
        public static bool SCOMAuth { get { return Convert.ToBoolean(Setting("scomAuth")); } }
        public static string MSServer { get { return Setting("MSServer"); } }
        public static string MSServers { get { return Setting("MSServers"); } }
        public static string DBSvr { get { return Setting("DBSvr"); } }
        public static string DBName { get { return Setting("DBName"); } }
        /// <summary>
        /// Holds the SCOM version string ("2016" or "2012") that SetConfig writes, not an on/off
        /// flag.
        /// </summary>
        public static string MaintenanceMode { get { return Setting("MaintenanceMode"); } }
        public static string DateFormat { get { return Setting("DateConfig"); } }
        public static string User { get { return Setting("User"); } }
        public static string Sonic { get { return Setting("Sonic"); } }
        /// <summary>
        /// Convert.ToInt32 gives 0 for null and throws FormatException for text that isn't an
        /// integer.
        /// </summary>
        public static int InstantMin { get { return Convert.ToInt32(Setting("InstantMin")); } }

        /// <summary>
        /// The setting as Web.config holds it now: the site writes its settings and licence key there, and Mono doesn't restart the site for that as IIS does
        /// </summary>
        public static string Setting(string key)
        {
            // This opens Web.config anew on every call, so a value saved by MMConfig is read
            // without a restart. A key missing from appSettings gives a null setting, and reading
            // Value then throws NullReferenceException.
            return WebConfigurationManager.OpenWebConfiguration("~").AppSettings.Settings[key].Value;
        }
    }
}
