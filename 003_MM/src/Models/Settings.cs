using System;
using System.ComponentModel;
using System.Configuration;

namespace MM.Models
{
    public class Settings
    {
        [DisplayName("Enable Unix:")]
        public bool EnableUnix { get; set; }
        [DisplayName("Enable Groups:")]
        public bool EnableGroups { get; set; }
        [DisplayName("Enable Class:")]
        public bool EnableClass { get; set; }
        [DisplayName("Enable Instant MM:")]
        public bool EnableInstantMM { get; set; }
        [DisplayName("Enable Manage:")]
        public bool EnableManage { get; set; }
        [DisplayName("Management Server:")]
        public string MsServer { get; set; }
        [DisplayName("Date Format:")]
        public string DateConfig { get; set; }

        public static Settings GetSettings()
        {
            var appSettings = ConfigurationManager.AppSettings;
            return new Settings
            {
                EnableUnix = Convert.ToBoolean(appSettings["EnableUnix"]),
                EnableGroups = Convert.ToBoolean(appSettings["EnableGroups"]),
                EnableClass = Convert.ToBoolean(appSettings["EnableClass"]),
                EnableInstantMM = Convert.ToBoolean(appSettings["EnableInstantMM"]),
                EnableManage = Convert.ToBoolean(appSettings["EnableManage"]),
                MsServer = appSettings["MSServer"],
                DateConfig = appSettings["DateConfig"]
            };
        }
    }
}
