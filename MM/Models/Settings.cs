/*
 * View model of the site's settings page. Each property's DisplayName supplies its label.
 * GetSettings fills the model from the appSettings that SiteGlobal reads afresh from Web.config on
 * every call, so the page shows what is written there now.
 */
using System;
using System.ComponentModel;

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

        /// <summary>
        /// Convert.ToBoolean accepts only "True" or "False", in any case, and throws
        /// FormatException on anything else. A key missing from appSettings makes Setting throw a
        /// NullReferenceException before that.
        /// </summary>
        public static Settings GetSettings()
        {
            return new Settings
            {
                EnableUnix = Convert.ToBoolean(SiteGlobal.Setting("EnableUnix")),
                EnableGroups = Convert.ToBoolean(SiteGlobal.Setting("EnableGroups")),
                EnableClass = Convert.ToBoolean(SiteGlobal.Setting("EnableClass")),
                EnableInstantMM = Convert.ToBoolean(SiteGlobal.Setting("EnableInstantMM")),
                EnableManage = Convert.ToBoolean(SiteGlobal.Setting("EnableManage")),
                MsServer = SiteGlobal.MSServer,
                DateConfig = SiteGlobal.DateFormat
            };
        }
    }
}
