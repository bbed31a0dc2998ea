/*
 * Removes the "/MM" application from the IIS "Default Web Site" and then the "MMAPPPool"
 * application pool, but only when that pool exists at start. Each step opens its own
 * ServerManager, and Main prints any exception's message instead of letting it propagate.
 */
using Microsoft.Web.Administration;
using System;
using System.Linq;

namespace removeMM
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // If the pool is missing, nothing is removed, not even the /MM application.
                if (PoolExists()) ResetWebsite();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private static bool PoolExists()
        {
            bool poolExists = false;
            using (var serverManager = new ServerManager())
            {
                poolExists = serverManager.ApplicationPools.Any(t => t.Name == "MMAPPPool");
            }
            return poolExists;
        }

        public static void DeleteApplicationPool()
        {
            ServerManager serverManager = new ServerManager();
            ApplicationPool pool = serverManager.ApplicationPools["MMAPPPool"];
            serverManager.ApplicationPools.Remove(pool);
            // Without this commit, the Remove changes only this in-memory ServerManager, not the
            // IIS configuration.
            serverManager.CommitChanges();
        }

        private static void DeleteWebsite()
        {
            ServerManager serverManager = new ServerManager();
            Site site = serverManager.Sites["Default Web Site"];
            Application application = site.Applications["/MM"];
            // A missing /MM application is skipped, but the commit still runs.
            if (application != null) site.Applications.Remove(application);
            serverManager.CommitChanges();
        }

        private static void ResetWebsite()
        {
            DeleteWebsite();
            // The pool is checked again after the application removal is committed, so
            // DeleteApplicationPool runs only while the pool is still present.
            if (PoolExists()) DeleteApplicationPool();
        }
    }
}
