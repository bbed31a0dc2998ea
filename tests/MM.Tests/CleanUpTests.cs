/*
 * Runs each of the two built clean-up programs under mono against a throwaway
 * applicationHost.config and checks what it removes. RunCleanUp renders the AppHost template with
 * an optional pool and an application path, plants a file in the same temporary folder, and hands
 * the config path over through APPHOST_CONFIG. The theories then reload the file and check three
 * things: the program's own pool and application are gone, DefaultAppPool and the root "/"
 * application stay, and the planted file is deleted only by the program whose path contains
 * "CleanUp". With no pool present, the file must stay byte for byte as written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MM.Tests
{
    public class CleanUpTests
    {
        /// <summary>
        /// {0} takes the extra pool's add element, placed before DefaultAppPool, and {1} the path
        /// of a second application beside "/". For example, pool "MMAPPPool" with "/MM" gives two
        /// add elements and two application elements.
        /// </summary>
        private const string AppHost = "<configuration><system.applicationHost><applicationPools>{0}<add name=\"DefaultAppPool\" /></applicationPools><sites><site name=\"Default Web Site\"><application path=\"/\" /><application path=\"{1}\" /></site></sites></system.applicationHost></configuration>";

        private static string RunCleanUp(string program, string pool, string application, out string config)
        {
            var dir = Repo.TempDir();
            config = Path.Combine(dir, "applicationHost.config");
            // A null pool leaves {0} empty, so DefaultAppPool is the only add element.
            File.WriteAllText(config, string.Format(AppHost, pool == null ? "" : "<add name=\"" + pool + "\" />", application));
            // On a Unix file system the backslashes are ordinary characters, so this makes one
            // file literally named C:\test.txt inside dir, not a file on a drive.
            File.WriteAllText(Path.Combine(dir, @"C:\test.txt"), "old site");
            // The working directory is dir, so relative paths the program builds land in this
            // folder. Repo.Run waits for the exit, so the config is final when the asserts read
            // it.
            Repo.Run("mono", Path.Combine(Repo.Root, program), dir, new Dictionary<string, string> { { "APPHOST_CONFIG", config } });
            return dir;
        }

        [Theory]
        [InlineData("CleanUp2016MMV1/bin/CleanUp2016MMV1.exe", "MMWebAPPPool", "/MMWeb")]
        [InlineData("removeMM/bin/removeMM.exe", "MMAPPPool", "/MM")]
        public void RemovesItsPoolAndApplication(string program, string pool, string application)
        {
            string config;
            var dir = RunCleanUp(program, pool, application, out config);

            var doc = XDocument.Load(config);
            // Only pools use add elements in the template, so this sequence must be exactly
            // DefaultAppPool.
            Assert.Equal(new[] { "DefaultAppPool" }, doc.Descendants("add").Select(e => (string)e.Attribute("name")));
            Assert.Equal(new[] { "/" }, doc.Descendants("application").Select(e => (string)e.Attribute("path")));
            // Expected true for the CleanUp2016MMV1 program, which must delete the file, and false
            // for removeMM, which must leave it.
            Assert.Equal(program.Contains("CleanUp"), !File.Exists(Path.Combine(dir, @"C:\test.txt")));
        }

        [Theory]
        [InlineData("CleanUp2016MMV1/bin/CleanUp2016MMV1.exe", "MMWebAPPPool")]
        [InlineData("removeMM/bin/removeMM.exe", "MMAPPPool")]
        public void RemovesItsPoolWhenItsApplicationIsAlreadyGone(string program, string pool)
        {
            string config;
            // "/Other" belongs to neither program, so only the pool is theirs to remove.
            var dir = RunCleanUp(program, pool, "/Other", out config);

            Assert.Equal(new[] { "DefaultAppPool" }, XDocument.Load(config).Descendants("add").Select(e => (string)e.Attribute("name")));
            Assert.Equal(program.Contains("CleanUp"), !File.Exists(Path.Combine(dir, @"C:\test.txt")));
        }

        [Theory]
        [InlineData("CleanUp2016MMV1/bin/CleanUp2016MMV1.exe", "/MMWeb")]
        [InlineData("removeMM/bin/removeMM.exe", "/MM")]
        public void LeavesTheFileAsItWasWhenThePoolIsAbsent(string program, string application)
        {
            string config;
            RunCleanUp(program, null, application, out config);

            // The whole text is compared with the template rendered without a pool, so any rewrite
            // of the file fails, even one that only changes formatting.
            Assert.Equal(string.Format(AppHost, "", application), File.ReadAllText(config));
        }
    }
}
