using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.EnterpriseManagement;
using MM.Models;

namespace MM
{
    public class MvcApplication : HttpApplication
    {
        private static DateTime configWritten;

        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Windows", id = UrlParameter.Optional });
            configWritten = File.GetLastWriteTimeUtc(Server.MapPath("~/Web.config"));
        }

        /// <summary>
        /// IIS restarts the site when its Web.config is written, which the settings and the licence key need; Mono doesn't when the site wrote it itself
        /// </summary>
        protected void Application_EndRequest()
        {
            if (File.GetLastWriteTimeUtc(Server.MapPath("~/Web.config")) != configWritten) HttpRuntime.UnloadAppDomain();
        }

        /// <summary>
        /// Each session gets its connection to the management group and the licence check
        /// </summary>
        protected void Session_Start()
        {
            Session["ManagementGroup"] = new ManagementGroup(SiteGlobal.MSServer);
            Session["CheckStatus"] = Quarovel.CheckLicense();
        }
    }
}
