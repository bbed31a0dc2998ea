/*
 * Creates an IIS application pool and an "/MM" application under the Default Web Site, sets the
 * application's authentication and authorization, writes connection and account settings into its
 * Web.config, and can remove both again. Each method opens its own ServerManager and commits its
 * own changes, so every call stands on its own. SetAuth and SetAuthoriz target the "/MM" path that
 * CreateSite adds, so they only work after it has run. CreateSite returns the physical folder that
 * SetConfig expects as its path argument. PoolExists and DeleteApplicationPool use the fixed name
 * "MMAPPPool", so they only match a pool that SetAppPool created under that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using System.Windows.Forms;
using System.Configuration;
using Microsoft.EnterpriseManagement;
using System.Web.Configuration;
using System.Management;
using System.Management.Instrumentation;

namespace MMConfig
{
    public class IISWork
    {
        public static void SetAppPool(string myAppPoolName ,string myAppPoolUser, string myAppPoolPass)
        {
            // Holds the Windows product name read from the registry, or an empty string if that
            // read failed; the always-running branch below depends on it.
            string sVersion = ServerInfo.GetOSVersion();

            ServerManager iisManager = new ServerManager();
            ApplicationPool appPool = iisManager.ApplicationPools.Add(myAppPoolName);

            appPool.AutoStart = true;
            appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            appPool.ManagedRuntimeVersion = "v4.0";
            // A zero idle timeout turns off idle shutdown, and a zero periodic restart turns off
            // time-based recycling, so the worker process stays up.
            appPool.ProcessModel.IdleTimeout = TimeSpan.FromMinutes(0);
            appPool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(0);

            // For example, "Windows Server 2012 R2 Standard" contains both substrings and gets
            // AlwaysRunning. A plain 2012 name matches the outer test but not "R2", so it gets
            // nothing. Any other name, including an empty one, falls to the else branch.
            if (sVersion.Contains("2012"))
            {
                if (sVersion.Contains("R2"))
                {
                    // These attributes are set by their raw configuration names rather than
                    // through typed properties.
                    appPool.SetAttributeValue("startmode", "AlwaysRunning");
                    appPool.SetAttributeValue("autostart", true);
                }
            }
            else
            {
                appPool.SetAttributeValue("startmode", "AlwaysRunning");
                appPool.SetAttributeValue("autostart", true);
            }

            appPool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
            // The pool runs as the given account, so that account's rights decide what the site
            // can reach.
            appPool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
            appPool.ProcessModel.UserName = myAppPoolUser;
            appPool.ProcessModel.Password = myAppPoolPass;

            // None of the settings above are saved until this call.
            iisManager.CommitChanges();
        }

        public static string CreateSite(string myAppPoolName)
        {
            ServerManager iisManager = new ServerManager();
            Site defaultSite = iisManager.Sites["Default Web Site"];

            // The stored path may contain environment variables, so they are expanded first. For
            // example, "%SystemDrive%\inetpub\wwwroot" becomes "C:\inetpub\wwwroot", and "\MM" is
            // then appended; the folder itself is not created here.
            var defaultWebPhysicalPath = Environment.ExpandEnvironmentVariables(iisManager.Sites["Default Web Site"].Applications["/"].VirtualDirectories["/"].PhysicalPath);
            var mySitePhysicalPath = defaultWebPhysicalPath + "\\MM";
            
            Microsoft.Web.Administration.Application myApp = defaultSite.Applications.Add("/MM", mySitePhysicalPath);
            myApp.ApplicationPoolName = myAppPoolName;
            // Preloading together with the pool's AlwaysRunning start mode lets the application
            // start before its first request.
            myApp.SetAttributeValue("preloadEnabled", true);

            iisManager.CommitChanges();

            return mySitePhysicalPath;
        }
        public static void SetAuth()
        {
            ServerManager iisManager = new ServerManager();
            Microsoft.Web.Administration.Configuration config = iisManager.GetApplicationHostConfiguration();

            // Passing a location path writes these sections for "/MM" only, leaving the rest of
            // the Default Web Site unchanged.
            Microsoft.Web.Administration.ConfigurationSection anonSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", "Default Web Site/MM");
            Microsoft.Web.Administration.ConfigurationSection windowsSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", "Default Web Site/MM");

            anonSection["enabled"] = true;
            windowsSection["enabled"] = false;

            iisManager.CommitChanges();
            
        }
        public static void SetAuthoriz()
        {
            // Opens the application's own web.config by virtual path and removes every system.web
            // authorization rule; Modified saves only the changed sections.
            System.Configuration.Configuration conf = WebConfigurationManager.OpenWebConfiguration("/MM");
            SystemWebSectionGroup systemWebSectionGroup = (SystemWebSectionGroup)conf.GetSectionGroup("system.web");
            systemWebSectionGroup.Authorization.Rules.Clear();
            conf.Save(ConfigurationSaveMode.Modified);
        }

        public static void SetConfig(string myAppPoolUser, string myAppPoolPass, string msSvrBox, string domainBox, string path, string sVersion, string dateConfig, string scomAuth, string dbSvrBox, string dbNameBox)
        {
            var myGroup = new ManagementGroup(msSvrBox);
            var mms = myGroup.Administration.GetAllManagementServers();

            // Joins the display names of all management servers in the group, for example
            // "MS1,MS2".
            var strMMS = String.Join(",", mms.Select(x => x.DisplayName));

            string configPath = path + "\\Web.config";
            System.Configuration.Configuration configData;
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = configPath;
            // Opens Web.config as a mapped exe configuration so its appSettings can be edited from
            // outside IIS.
            configData = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);


            // Every key written here must already exist in the file; a missing key makes the
            // indexer return null and the assignment throws.
            configData.AppSettings.Settings["MSServers"].Value =   strMMS;
            configData.AppSettings.Settings["MSServer"].Value = msSvrBox;
            configData.AppSettings.Settings["DBSvr"].Value = dbSvrBox;
            configData.AppSettings.Settings["DBName"].Value = dbNameBox;
            configData.AppSettings.Settings["Domain"].Value =  domainBox;
            configData.AppSettings.Settings["User"].Value = myAppPoolUser;
            // Stores the password encrypted with a fixed key string; rocco.TurtleOut with the same
            // string reverses it.
            configData.AppSettings.Settings["Sonic"].Value = rocco.TurtleIn(myAppPoolPass, "ENCRYPTION_KEY_PLACEHOLDER");

            // A key is only generated when the value is empty, so running the configuration again
            // keeps an existing value.
            if (configData.AppSettings.Settings["Splinter"].Value == "")
            {
                configData.AppSettings.Settings["Splinter"].Value = rocco.GetKey();
            }

            configData.AppSettings.Settings["scomAuth"].Value = scomAuth;
            configData.AppSettings.Settings["MaintenanceMode"].Value = sVersion; //this contains the scom versions for later comparison
            configData.AppSettings.Settings["DateConfig"].Value = dateConfig;
            // forceSaveAll writes the whole file even when the configuration system sees no
            // change.
            configData.Save(ConfigurationSaveMode.Minimal, forceSaveAll: true);
        }
        public static void ResetWebsite()
        {
            // Removes the application first and the pool it uses second.
            DeleteWebsite();
            DeleteApplicationPool();
        }
        private static void DeleteApplicationPool()
        {
            ServerManager iisManager = new ServerManager();
            ApplicationPool appPool = iisManager.ApplicationPools["MMAPPPool"];
            iisManager.ApplicationPools.Remove(appPool);
            iisManager.CommitChanges();
        }
        private static void DeleteWebsite()
        {
            ServerManager iisManager = new ServerManager();
            Site myWebSite = iisManager.Sites["Default Web Site"];

            var app = myWebSite.Applications["/MM"];

            // If "/MM" is absent, nothing is changed and nothing is committed.
            if (null != app)
            {

                myWebSite.Applications.Remove(app);

                iisManager.CommitChanges();
            }
        }
        public static bool PoolExists()
        {
            bool poolExists = false;
            // Disposes the ServerManager once the lookup is done; the check only reads
            // configuration.
            using (ServerManager iisManager = new ServerManager())
            {
                poolExists = iisManager.ApplicationPools.Any(t => t.Name == "MMAPPPool");
            }
            return poolExists;
        }
    }
}
