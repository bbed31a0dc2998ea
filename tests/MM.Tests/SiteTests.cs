/*
 * Tests the served site over HTTP. Three fixtures each start one server per test class: Site2016
 * and Site2012 serve a copy whose Web.config was written by Site.ServeInstalled for that version,
 * and UnlicensedSite serves the repository's own Web.config. Schedules posts form fields the way
 * the pages do and runs a make, find, disable, enable and delete cycle. All facts in a class share
 * one server, so schedules and settings written by one fact stay visible to the others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace MM.Tests
{
    /// <summary>A served site for the tests of one class.</summary>
    public abstract class ServedSite : IDisposable
    {
        public readonly SiteServer Server;

        protected ServedSite(SiteServer server)
        {
            Server = server;
        }

        public void Dispose()
        {
            // xUnit disposes a class fixture after the class's last test, which stops the server
            // and deletes its copy.
            Server.Dispose();
        }
    }

    public class Site2016 : ServedSite
    {
        public Site2016() : base(Site.ServeInstalled("2016"))
        {
        }
    }

    public class Site2012 : ServedSite
    {
        public Site2012() : base(Site.ServeInstalled("2012"))
        {
        }
    }

    public class UnlicensedSite : ServedSite
    {
        /// <summary>
        /// A null webConfig keeps the repository's Web.config, which has no installed licence key.
        /// </summary>
        public UnlicensedSite() : base(new SiteServer(null))
        {
        }
    }

    /// <summary>Schedules and their management, the way the site's pages post them.</summary>
    public static class Schedules
    {
        /// <summary>
        /// Object ids of two Windows computers; the tests below expect web01.contoso.local and
        /// web02.contoso.local as their names.
        /// </summary>
        public const string Web01 = "5b1f0c6e-8a7d-4a51-9c11-0f6a1e2d3c02", Web02 = "5b1f0c6e-8a7d-4a51-9c11-0f6a1e2d3c03";

        public static string At(double hours)
        {
            // Times are written in Site.DateFormat with invariant culture and cut to whole
            // minutes. At(1) to At(2) is therefore 60 minutes, unless a minute boundary passes
            // between the two calls.
            return DateTime.Now.AddHours(hours).ToString(Site.DateFormat, CultureInfo.InvariantCulture);
        }

        public static string Post(SiteServer site, string action, string start, string end, string jobName, params string[] objectIds)
        {
            // Each object id adds its own ObjectsForMm pair ahead of the fixed schedule fields:
            // recurrence "0", category PlannedOther and comment "patching".
            var fields = objectIds.SelectMany(id => new[] { "ObjectsForMm", id }).Concat(new[]
            {
                "Schedule.StartTime", start, "Schedule.EndTime", end, "Schedule.Recurrence", "0",
                "Schedule.Category", "PlannedOther", "Schedule.Comment", "patching", "Schedule.JobName", jobName,
            });
            return site.Post(action, fields.ToArray());
        }

        /// <summary>The value of the schedule's option in the Manage page's list.</summary>
        public static string Find(SiteServer site, string scheduleName)
        {
            // scheduleName goes into the pattern unescaped. The captured value is HTML-decoded
            // because it comes from an attribute in the page.
            var option = Regex.Match(site.Get("Home/GetManageSchedules"), "<option value=\"([^\"]+)\">" + scheduleName + "</option>");
            Assert.True(option.Success);
            return System.Net.WebUtility.HtmlDecode(option.Groups[1].Value);
        }

        /// <summary>Makes a schedule, finds it in the Manage page's list and details, then disables, enables and deletes it.</summary>
        public static void Manage(SiteServer site, string scheduleName, string expectedSchedule)
        {
            // The job name is fixed, so scheduleName must be how this site version lists "Nightly
            // patch".
            Assert.Contains("Success", Post(site, "Home/Windows", At(1), At(2), "Nightly patch", Web01));

            var id = Find(site, scheduleName);
            var details = site.Get("Home/GetManageofClass?id=" + Uri.EscapeDataString(id));
            Assert.Contains("(web01.contoso.local)", details);
            // Matches a cell holding 60, the length from At(1) to At(2).
            Assert.Contains(">60<", details);
            Assert.Contains(expectedSchedule, details);

            foreach (var action in new[] { "Disable", "Enable", "Delete" })
            {
                // Appending "d" forms the expected words: "Disabled", "Enabled" and "Deleted".
                // Delete comes last, because the later actions need the schedule to exist.
                Assert.Contains(action + "d Successfully", site.Post("Home/Manage", "ObjectID", id, "MMAction", action));
            }
            Assert.DoesNotContain(scheduleName, site.Get("Home/GetManageSchedules"));
        }
    }

    [Collection("install")]
    public class Site2016Tests : IClassFixture<Site2016>
    {
        private readonly SiteServer site;

        public Site2016Tests(Site2016 fixture)
        {
            site = fixture.Server;
        }

        [Fact]
        public void TheInstalledTrialKeyOpensTheScheduleForm()
        {
            // The key written by Install opens the form; UnlicensedSiteTests shows the licence
            // error instead.
            Assert.Contains("name=\"Schedule.StartTime\"", site.Get("Home/Windows"));
        }

        [Fact]
        public void SchedulesTwoWindowsComputers()
        {
            var answer = Schedules.Post(site, "Home/Windows", Schedules.At(1), Schedules.At(2), null, Schedules.Web01, Schedules.Web02);

            Assert.Contains("alert-success", answer);
            // The second computer is summed up as "(+ 1 Additional)".
            Assert.Contains("web01.contoso.local (+ 1 Additional) - 60 minutes", answer);
        }

        [Fact]
        public void SchedulesUnixComputersGroupsAndClassObjects()
        {
            Assert.Contains("lnx01.contoso.local - 60 minutes", Schedules.Post(site, "Home/Unix", Schedules.At(1), Schedules.At(2), null, "7c2e1d5f-3b4a-4c62-8d22-1a7b2f3e4d01"));
            Assert.Contains("Web Servers - 60 minutes", Schedules.Post(site, "Home/Groups", Schedules.At(1), Schedules.At(2), null, "9d3f2e60-4c5b-4d73-9e33-2b8c3f4a5e01"));
            Assert.Contains("Default Web Site - 60 minutes", Schedules.Post(site, "Home/Class", Schedules.At(1), Schedules.At(2), null, "1e4a3f71-5d6c-4e84-8f44-3c9d4a5b6f01"));
        }

        [Fact]
        public void RefusesSchedulesWithoutObjectsOrWithWrongTimes()
        {
            // With no object ids, no ObjectsForMm field is posted.
            Assert.Contains("Please Select Some Objects", Schedules.Post(site, "Home/Windows", Schedules.At(1), Schedules.At(2), null));
            Assert.Contains("Start Time has already passed", Schedules.Post(site, "Home/Windows", Schedules.At(-1), Schedules.At(2), null, Schedules.Web01));
            Assert.Contains("End Time: must be after Start Time:", Schedules.Post(site, "Home/Windows", Schedules.At(2), Schedules.At(1), null, Schedules.Web01));
        }

        [Fact]
        public void ListsComputersByNameAndTellsWhichAreNotFound()
        {
            var list = site.Get("Home/GetObjects?objectType=windows&computers=web02.contoso.local,nosuch.contoso.local");

            Assert.Contains("<option selected=\"selected\" value=\"" + Schedules.Web02 + "\">web02.contoso.local</option>", list);
            Assert.Contains("Not found: nosuch.contoso.local", list);
            // scom01 was given to Install as the server and was not asked for, so it must not be
            // listed.
            Assert.DoesNotContain("scom01", list);
        }

        [Fact]
        public void ListsTheComputersOfACsvFile()
        {
            var form = new MultipartFormDataContent();
            // Three names over two CSV lines, separated by a comma and by line breaks.
            form.Add(new StringContent("web01.contoso.local,web02.contoso.local\r\ndc01.contoso.local\r\n"), "csv", "computers.csv");

            var list = site.Send("Home/GetObjects?objectType=windows&iscsv=true", form);

            Assert.Contains("<option selected=\"selected\" value=\"" + Schedules.Web01 + "\">web01.contoso.local</option>", list);
            Assert.Contains("<option selected=\"selected\" value=\"" + Schedules.Web02 + "\">web02.contoso.local</option>", list);
            Assert.Contains("<option selected=\"selected\" value=\"5b1f0c6e-8a7d-4a51-9c11-0f6a1e2d3c05\">dc01.contoso.local</option>", list);
        }

        [Fact]
        public void ListsUnixComputersGroupsClassesAndTheObjectsOfAClass()
        {
            // Removing newlines lets "." span option lines, so the pattern checks the order of the
            // two names.
            Assert.Matches("lnx01.contoso.local.*lnx02.contoso.local", site.Get("Home/GetObjects?objectType=unix").Replace("\n", ""));
            Assert.Matches("SQL Servers.*Web Servers", site.Get("Home/GetObjects?objectType=groups").Replace("\n", ""));
            // The lowercase query must still find "IIS Web Site".
            Assert.Contains("<option selected=\"selected\" value=\"1e4a3f71-5d6c-4e84-8f44-3c9d4a5b6f00\">IIS Web Site</option>", site.Get("Home/GetClasses?classes=iis web site"));
            Assert.Contains("Default Web Site | web02.contoso.local", site.Get("Home/GetObjectofClass?id=1e4a3f71-5d6c-4e84-8f44-3c9d4a5b6f00"));
        }

        [Fact]
        public void StartsAndStopsInstantMaintenanceMode()
        {
            Assert.Contains("<b>dc01.contoso.local</b> has been placed into Maintenance Mode for 30 Minutes", site.Get("Home/InstantMM?ComputerName=dc01.contoso.local&Min=30&MMAction=start"));
            Assert.Contains("<b>dc01.contoso.local</b> has been removed from Maintenance Mode", site.Get("Home/InstantMM?ComputerName=dc01.contoso.local&MMAction=stop"));
            Assert.Contains("<b>Error: nosuch</b> not found in SCOM", site.Get("Home/InstantMM?ComputerName=nosuch&MMAction=start"));
        }

        [Fact]
        public void DescribesWeeklyAndMonthlySchedules()
        {
            // Shared fields for both posts. There is no Comment field here, and the job names
            // Weekly and Monthly are what Find looks up afterwards.
            var schedule = new[] { "ObjectsForMm", Schedules.Web02, "Schedule.StartTime", Schedules.At(1), "Schedule.EndTime", Schedules.At(2), "Schedule.Category", "PlannedOther" };
            site.Post("Home/Windows", schedule.Concat(new[] { "Schedule.JobName", "Weekly", "Schedule.Recurrence", "2", "Schedule.WeeklyWeeks", "2",
                "Schedule.SelectedWeeklyDaysArr", "2", "Schedule.SelectedWeeklyDaysArr", "8" }).ToArray());
            site.Post("Home/Windows", schedule.Concat(new[] { "Schedule.JobName", "Monthly", "Schedule.Recurrence", "3", "Schedule.RadioMonth", "OnMonth",
                "Schedule.OnMonthlyWeekOfMonth", "16", "Schedule.OnMonthlyWeekDay", "6", "Schedule.MonthlyEveryMonths", "2" }).ToArray());

            Assert.Contains("Weekly: Every 2 Weeks Monday, Wednesday", site.Get("Home/GetManageofClass?id=" + Schedules.Find(site, "Weekly")));
            Assert.Contains("Monthly: Last Friday every 2 months", site.Get("Home/GetManageofClass?id=" + Schedules.Find(site, "Monthly")));
        }

        [Fact]
        public void ManagesSchedules()
        {
            Schedules.Manage(site, "Nightly patch", "Once");
            // A new random Guid matches no schedule, so the page must answer with its error text.
            Assert.Contains("<b>Error:</b> Error", site.Post("Home/Manage", "ObjectID", Guid.NewGuid().ToString(), "MMAction", "Delete"));
        }
    }

    [Collection("install")]
    public class Site2012Tests : IClassFixture<Site2012>
    {
        private readonly SiteServer site;

        public Site2012Tests(Site2012 fixture)
        {
            site = fixture.Server;
        }

        [Fact]
        public void SchedulesAsATaskRunAsTheSavedAccount()
        {
            var answer = Schedules.Post(site, "Home/Windows", Schedules.At(1), Schedules.At(2), null, Schedules.Web01, Schedules.Web02);

            // Unlike the 2016 answer, this one ends with the comment "patching" after "Maintenance
            // Mode".
            Assert.Contains("web01.contoso.local (+ 1 Additional) - 60 minutes Maintenance Mode - patching", answer);
            // A weekly recurrence posted without any selected days must be refused.
            Assert.Contains("Please Select Some Days", site.Post("Home/Windows", "ObjectsForMm", Schedules.Web01, "Schedule.StartTime", Schedules.At(1),
                "Schedule.EndTime", Schedules.At(2), "Schedule.Recurrence", "2", "Schedule.WeeklyWeeks", "1", "Schedule.Category", "PlannedOther"));
        }

        [Fact]
        public void ManagesTasks()
        {
            // On this version the list name carries a suffix, and the details say "One time" where
            // 2016 says "Once".
            Schedules.Manage(site, "Nightly patch - Maintenance Mode", "One time");
        }
    }

    [Collection("install")]
    public class UnlicensedSiteTests : IClassFixture<UnlicensedSite>
    {
        private readonly SiteServer site;

        public UnlicensedSiteTests(UnlicensedSite fixture)
        {
            site = fixture.Server;
        }

        [Fact]
        public void InstallsALicenseKey()
        {
            // Without a key, the schedule form is blocked and an arbitrary string is refused.
            Assert.Contains("License invalid or expired", site.Get("Home/Windows"));
            Assert.Contains("License Key Invalid", site.Post("Settings/SetKey", "LicenseKey", "not a key"));

            // A separate install in a new temporary folder, used only to produce a valid Splinter
            // value. It also resets the process environment variables.
            var webConfig = Site.Prepare();
            Site.Install();
            var key = Regex.Match(File.ReadAllText(webConfig), "key=\"Splinter\" value=\"([^\"]+)\"").Groups[1].Value;

            Assert.Contains("License Key has been installed", site.Post("Settings/SetKey", "LicenseKey", key));
            // The key must be written into the served copy's own Web.config.
            Assert.Contains(key, File.ReadAllText(Path.Combine(site.Root, "Web.config")));
            Assert.Contains("name=\"Schedule.StartTime\"", site.Get("Home/Windows"));
        }

        [Fact]
        public void SavesTheSettings()
        {
            // The flags are posted in lowercase, but the file is expected to hold them as "False".
            var answer = site.Post("Settings/Index", "EnableUnix", "false", "EnableGroups", "true", "EnableClass", "true", "EnableInstantMM", "true",
                "EnableManage", "false", "MsServer", "scom02.contoso.local", "DateConfig", "dd/MM/yyyy HH:mm");

            Assert.Contains("Configuration has been updated", answer);
            var webConfig = File.ReadAllText(Path.Combine(site.Root, "Web.config"));
            Assert.Contains("key=\"EnableUnix\" value=\"False\"", webConfig);
            Assert.Contains("key=\"EnableManage\" value=\"False\"", webConfig);
            Assert.Contains("key=\"MSServer\" value=\"scom02.contoso.local\"", webConfig);
            Assert.Contains("key=\"DateConfig\" value=\"dd/MM/yyyy HH:mm\"", webConfig);
        }
    }
}
