/*
 * Removes an IIS web application and its application pool, then deletes a file and a desktop
 * shortcut. Main first checks for the "MMWebAPPPool" pool, and only if it exists does it remove
 * the "/MMWeb" application from "Default Web Site" and then the pool. The file cleanup runs
 * whether or not the pool was found, and exceptions are written to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;

namespace CleanUp2016MMV1
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (PoolExists())
                {
                    ResetWebsite();
                }
                DeleteShortCut();
            }
            catch (Exception e)
            {
                // Because one try covers both steps, an exception while removing the site or pool
                // also skips the file cleanup.
                Console.WriteLine(e.Message);
            }
        }


        private static bool PoolExists()
        {
            bool poolExists = false;
            using (ServerManager mgr = new ServerManager())
            {
                poolExists = mgr.ApplicationPools.Any(t => t.Name == "MMWebAPPPool");
            }
            return poolExists;
        }

        public static void DeleteApplicationPool()
        {
            ServerManager mgr = new ServerManager();
            ApplicationPool pool = mgr.ApplicationPools["MMWebAPPPool"];
            mgr.ApplicationPools.Remove(pool);
            mgr.CommitChanges();
        }

        private static void DeleteWebsite()
        {
            ServerManager mgr = new ServerManager();
            Site site = mgr.Sites["Default Web Site"];
            Application app = site.Applications["/MMWeb"];
            if (app != null) site.Applications.Remove(app);
            mgr.CommitChanges();
        }

        private static void ResetWebsite()
        {
            DeleteWebsite();
            // Checks again with a fresh ServerManager after the application removal is committed.
            if (PoolExists())
            {
                DeleteApplicationPool();
            }
        }

        private static void DeleteShortCut()
        {
            if (File.Exists(@"C:\test.txt"))
            {
                File.Delete(@"C:\test.txt");
            }
            // The desktop folder is resolved for the user running the program.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\SCOM 2016 Maintenance Mode Website.url";
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }


    }
}
