using System;
using System.Configuration;

namespace MM.Models
{
    /// <summary>
    /// The site's settings, read through from the appSettings of its Web.config
    /// </summary>
    public static class SiteGlobal
    {
        public static bool SCOMAuth { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["scomAuth"]); } }
        public static string MSServer { get { return ConfigurationManager.AppSettings["MSServer"]; } }
        public static string MSServers { get { return ConfigurationManager.AppSettings["MSServers"]; } }
        public static string DBSvr { get { return ConfigurationManager.AppSettings["DBSvr"]; } }
        public static string DBName { get { return ConfigurationManager.AppSettings["DBName"]; } }
        public static string MaintenanceMode { get { return ConfigurationManager.AppSettings["MaintenanceMode"]; } }
        public static string DateFormat { get { return ConfigurationManager.AppSettings["DateConfig"]; } }
        public static string User { get { return ConfigurationManager.AppSettings["User"]; } }
        public static string Sonic { get { return ConfigurationManager.AppSettings["Sonic"]; } }
        public static int InstantMin { get { return Convert.ToInt32(ConfigurationManager.AppSettings["InstantMin"]); } }
    }
}
