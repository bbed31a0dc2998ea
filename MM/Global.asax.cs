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
        protected void Application_Start()
        {
            // The empty path opens Home/Windows.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Windows", id = UrlParameter.Optional });
        }

        /// <summary>
        /// Each session gets its connection to the management group and the licence check
        /// </summary>
        protected void Session_Start()
        {
            // Each session opens its own connection to MSServer. A changed server is only picked
            // up when a session starts or restarts.
            Session["ManagementGroup"] = new ManagementGroup(SiteGlobal.MSServer);
            Session["CheckStatus"] = Quarovel.CheckLicense();
            // Records the Web.config write time seen at start, so a later write can be detected
            // per session.
            Session["ConfigWritten"] = ConfigWritten;
        }

        /// <summary>
        /// IIS restarts the site, and so each session, when its Web.config is written (the settings, a licence key); Mono doesn't when the site wrote it itself
        /// </summary>
        protected void Application_PostAcquireRequestState()
        {
            // Session is null on requests without session state. A missing stored value also
            // differs, since Equals on a DateTime is false for null.
            if (Context.Session != null && !ConfigWritten.Equals(Session["ConfigWritten"])) Session_Start();
        }

        private DateTime ConfigWritten
        {
            // UTC, so a daylight-saving change alone does not look like a new write.
            get { return File.GetLastWriteTimeUtc(Server.MapPath("~/Web.config")); }
        }
    }
}
