/*
 * Finds the checkout root by walking up from the test binaries to the folder holding MM.sln. It
 * also makes unique temporary folders and runs a program with extra environment variables,
 * returning what it wrote to standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MM.Tests
{
    /// <summary>The checkout's folders, temporary folders and the built programs run as processes.</summary>
    public static class Repo
    {
        /// <summary>
        /// Computed once per process when the class is first used. If no ancestor holds MM.sln, the
        /// walk ends at a null directory and Path.Combine throws, failing the type's
        /// initialization.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindRoot(string dir)
        {
            // BaseDirectory ends with '/', and GetDirectoryName("/a/b/") returns "/a/b", so
            // without the trim the walk would never climb.
            return File.Exists(Path.Combine(dir, "MM.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder
            // name.
            var dir = Path.Combine(Path.GetTempPath(), "mmtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string program, string arguments, string workingDirectory, IDictionary<string, string> environment)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Entries add to, or override, the variables inherited from the test process.
            foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(start))
            {
                // Reading output to the end before WaitForExit keeps a child that fills the pipe
                // from blocking both processes. Standard error is not redirected and passes
                // through.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
