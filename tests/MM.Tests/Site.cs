using System;
using System.IO;

namespace MM.Tests
{
    /// <summary>Installs the site the way a user does: MMConfig's install step, over a temporary IIS and the sample SCOM data.</summary>
    public static class Site
    {
        public const string User = "mmsvc", Password = "Secret1!", Domain = "CONTOSO", DateFormat = "MM/dd/yyyy HH:mm";
        public static readonly string Inventory = Path.Combine(Repo.Root, "stubs/Microsoft.EnterpriseManagement/sample-inventory.xml");

        /// <summary>Points the stand-ins at a new temporary folder and lays the site's Web.config at the path SetConfig opens; returns that path.</summary>
        public static string Prepare()
        {
            var dir = Repo.TempDir();
            // The only account the install accepts; Install("wrong") is refused against this line.
            File.WriteAllText(Path.Combine(dir, "accounts"), Domain + "\\" + User + " " + Password + "\n");
            Environment.SetEnvironmentVariable("AD_STANDIN_ACCOUNTS", Path.Combine(dir, "accounts"));
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", Path.Combine(dir, "applicationHost.config"));
            Environment.SetEnvironmentVariable("SCOM_STANDIN", Inventory);
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(dir, "C:"));
            // As in the SystemDrive value, the backslashes are part of one file name directly
            // inside dir under mono.
            var webConfig = Path.Combine(dir, @"C:\inetpub\wwwroot\MM\Web.config");
            File.Copy(Path.Combine(Repo.Root, "MM/Web.config"), webConfig);
            return webConfig;
        }

        /// <summary>
        /// The defaults install for SCOM 2016 with the password written by Prepare.
        /// </summary>
        public static string Install(string password = Password, string version = "2016")
        {
            return MMConfig.ConfigForm.Install(User, password, Domain, "scom01.contoso.local", version, DateFormat, true, "sql01.contoso.local", "OperationsManager");
        }

        /// <summary>Serves a copy of the site with the Web.config that the install step wrote for the SCOM version given.</summary>
        public static SiteServer ServeInstalled(string version)
        {
            // Prepare gives each served site its own folder and environment, so installs for
            // different versions don't share files.
            var webConfig = Prepare();
            Install(version: version);
            return new SiteServer(webConfig);
        }
    }
}
