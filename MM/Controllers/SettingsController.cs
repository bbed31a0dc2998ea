/*
 * Serves the settings page and writes changes into the application's web.config appSettings. The
 * GET action loads a Settings model through Settings.GetSettings and renders it. The POST action
 * copies seven form values into existing appSettings keys and saves the file. SetKey asks
 * Quarovel.InstallKey to evaluate a license key and stores it under the "Splinter" key only when
 * the key is valid and has days remaining. Both writing actions report back through the
 * "_InstallLoading" partial view with a ProcessResult.
 */
using MM.Models;
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;

namespace MM.Controllers
{
    public class SettingsController : Controller
    {

       
        [HttpGet]
        public ActionResult Index(string Users)
        {
            MM.Models.Settings s = Models.Settings.GetSettings();          
            return View(s);
        }
        [HttpPost]
        public ActionResult Index(MM.Models.Settings settings)
        {
            Models.ProcessResult pr = new Models.ProcessResult();
            // "~" opens the web.config at the application root; changes stay in memory until Save
            // is called below.
            System.Configuration.Configuration configuration = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            var section = configuration.GetSection("appSettings") as AppSettingsSection;


            if (section != null)
            {
                // Each key must already exist in appSettings: the collection indexer returns null
                // for an unknown key, and reading .Value would then throw. Values are stored as
                // their ToString text.
                section.Settings["EnableUnix"].Value = settings.EnableUnix.ToString();
                section.Settings["EnableGroups"].Value = settings.EnableGroups.ToString();
                section.Settings["EnableClass"].Value = settings.EnableClass.ToString();
                section.Settings["EnableInstantMM"].Value = settings.EnableInstantMM.ToString();
                section.Settings["EnableManage"].Value = settings.EnableManage.ToString();
                section.Settings["MSServer"].Value = settings.MsServer;
                section.Settings["DateConfig"].Value = settings.DateConfig;
                // Save runs once, after all seven keys are set, so the file is written in one
                // step.
                configuration.Save();
            }
            pr.Message = "<b>Sucess:</b> Configuration has been updated sucessfully";
            pr.Successful = true;
            return PartialView("_InstallLoading", pr);
        }
        public ActionResult SetKey(string LicenseKey)
        {
            // pres is the value returned; it is replaced by pr only at the end of the try, so the
            // catch block fills in the still-blank result.
            Models.ProcessResult pres = new Models.ProcessResult();
            try
            {
                string respMessage = "";
                Models.ProcessResult pr = new Models.ProcessResult();
                pr.Successful = true;


                System.Configuration.Configuration configuration = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                var section = configuration.GetSection("appSettings") as AppSettingsSection;
                // The key is stored only when InstallKey reports it valid and with more than zero
                // days left; a valid key with 0 days remaining takes the error branch.
                Quarovel m = Quarovel.InstallKey(LicenseKey);
                if (m.LicenseValid && m.NumberOfDayRemaining > 0)
                {

                    // With no appSettings section, respMessage stays empty and pr.Successful stays
                    // true.
                    if (section != null)
                    {

                        section.Settings["Splinter"].Value = LicenseKey;
                        respMessage = "<b>Sucess:</b> License Key has been installed sucessfully";
                        configuration.Save();
                    }
                }
                else
                {
                    respMessage = "<b>Error:</b> License Key Invalid or Expired.  Please contact support@licensing.example";
                    pr.Successful = false;
                }
                pr.Message = respMessage;
            
                    pres = pr;
            }
            catch (Exception ex)
            {
                string m = ex.Message;
                // These two exact messages come from base-64 decoding and decryption of a
                // malformed key and are replaced by a readable message; any other exception
                // message is shown as it is.
                if (m == "Invalid length for a Base-64 char array or string." || m == "Length of the data to decrypt is invalid.")
                    m = "License Key Invalid.  Please contact support@licensing.example";
                pres.Message = "<b>Error:</b> " + m;
                pres.Successful = false;
            }

            return PartialView("_InstallLoading", pres);
        }
    }
}
