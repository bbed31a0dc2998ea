/*
 * Drives MMConfig's install step in-process through Site, then reads back what it wrote: the
 * applicationHost.config named by APPHOST_CONFIG and the Web.config laid by Site.Prepare. The
 * success test checks the pool, the application and the location entries, reads every expected
 * appSetting, passes two settings through rocco.TurtleOut, and installs a second time over the
 * same folder. The refusal test checks that a wrong password leaves no host file and an unchanged
 * Web.config.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MMConfig;
using Xunit;

namespace MM.Tests
{
    /// <summary>
    /// Classes in one xUnit collection run one after another. Site.Prepare sets process-wide
    /// environment variables that these tests read back, so parallel classes would redirect each
    /// other's folders.
    /// </summary>
    [Collection("install")]
    public class MMConfigTests
    {
        [Fact]
        public void InstallsAndConfiguresTheSite()
        {
            // Prepare must come first: it sets the environment variables and lays the Web.config
            // that Install then writes.
            var webConfig = Site.Prepare();

            var outcome = Site.Install();

            Assert.Contains("/MM", outcome);
            var host = XDocument.Load(Environment.GetEnvironmentVariable("APPHOST_CONFIG"));
            // Single throws if the pool is missing or was added more than once.
            var pool = host.Descendants("add").Single(e => (string)e.Attribute("name") == "MMAPPPool");
            Assert.Equal(Site.User, (string)pool.Element("processModel").Attribute("userName"));
            Assert.Equal("SpecificUser", (string)pool.Element("processModel").Attribute("identityType"));
            var app = host.Descendants("site").Single(e => (string)e.Attribute("name") == "Default Web Site").Elements("application").Single(e => (string)e.Attribute("path") == "/MM");
            Assert.Equal("MMAPPPool", (string)app.Attribute("applicationPool"));
            // The location path joins the site name and the application path.
            var location = host.Root.Elements("location").Single(e => (string)e.Attribute("path") == "Default Web Site/MM");
            Assert.Equal("true", (string)location.Descendants("anonymousAuthentication").Single().Attribute("enabled"));
            Assert.Equal("false", (string)location.Descendants("windowsAuthentication").Single().Attribute("enabled"));

            // Opening the Web.config as a mapped exe configuration gives direct access to its
            // appSettings.
            var settings = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = webConfig }, ConfigurationUserLevel.None).AppSettings.Settings;
            Assert.Equal("scom01.contoso.local", settings["MSServers"].Value);
            Assert.Equal("scom01.contoso.local", settings["MSServer"].Value);
            Assert.Equal("sql01.contoso.local", settings["DBSvr"].Value);
            Assert.Equal("OperationsManager", settings["DBName"].Value);
            Assert.Equal(Site.Domain, settings["Domain"].Value);
            Assert.Equal(Site.User, settings["User"].Value);
            Assert.Equal("True", settings["scomAuth"].Value);
            Assert.Equal("2016", settings["MaintenanceMode"].Value);
            Assert.Equal("MM/dd/yyyy HH:mm", settings["DateConfig"].Value);
            // Sonic is checked only through rocco.TurtleOut with this key string, which must give
            // back Site.Password.
            Assert.Equal(Site.Password, rocco.TurtleOut(settings["Sonic"].Value, "ENCRYPTION_KEY_PLACEHOLDER"));
            // Only the part after the first '-' is passed to rocco.TurtleOut; a value without '-'
            // makes index 1 throw.
            var expiry = DateTime.Parse(rocco.TurtleOut(settings["Splinter"].Value.Split('-')[1], "LICENSE_KEY_PLACEHOLDER"));
            // The window of 29 to 31 days lets a date set 30 days out still pass if the day
            // changes between install and check.
            Assert.InRange((expiry - DateTime.Today).TotalDays, 29, 31);

            // A second install over the same files must report that the earlier site was removed.
            Assert.Contains("existing site was removed", Site.Install());
            // Exactly one /MM application must remain, so reinstalling replaces the entry rather
            // than adding a second one.
            Assert.Single(XDocument.Load(Environment.GetEnvironmentVariable("APPHOST_CONFIG")).Descendants("application"), e => (string)e.Attribute("path") == "/MM");
        }

        [Fact]
        public void RefusesAWrongPasswordAndChangesNothing()
        {
            var webConfig = Site.Prepare();
            var before = File.ReadAllText(webConfig);

            // Prepare's accounts file lists only Site.Password for Site.Domain\Site.User, so
            // "wrong" matches no line.
            Assert.Contains("was refused", Site.Install("wrong"));

            // The host file must not even be created.
            Assert.False(File.Exists(Environment.GetEnvironmentVariable("APPHOST_CONFIG")));
            Assert.Equal(before, File.ReadAllText(webConfig));
        }
    }
}
