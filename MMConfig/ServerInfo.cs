/*
 * Reads facts about the local machine: the Operations Manager product name and database location
 * from the registry, the host's fully qualified name, and the Windows product name. The
 * constructor calls all four static readers once and keeps the results in properties. The readers
 * can also be called directly, as IISWork does for the OS name. Each reader catches every
 * exception and falls back to an empty string or a new DBInfo, so failures show up as empty
 * values.
 */
using System;

using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net;

namespace MMConfig
{
    public class ServerInfo
    {
        public string SCOMVersion { get; set; }
        public string ServerFQDN { get; set; }
        public string ServerVersion { get; set; }
        public DBInfo SCOMDBinfo { get; set; }
       
        public ServerInfo()
        {
            SCOMVersion = GetProductVersion();
            ServerFQDN = GetFQDN();
            ServerVersion = GetOSVersion();
            SCOMDBinfo = GetDBInformation();
        }

        #region "Functions"
        public static string GetProductVersion()
        {
            string value = "";

            try
            {
                // The 64-bit registry view makes a 32-bit process read the same keys as a 64-bit
                // one.
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // The key is opened writable, so a caller without write access lands in the catch
                // and gets an empty string.
                RegistryKey subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\System Center Operations Manager\12\Setup", true);

                if (null != subKey)
                {
                    value = subKey.GetValue("ProductName", true).ToString();
                }
            }
            catch (Exception)
            {

            }

            return value;
        }
        public static DBInfo GetDBInformation()
        {
            DBInfo dbInfo = new DBInfo();

            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\System Center\2010\Common\Database", true);

                if (null != subKey)
                {
                    // If the key is absent, DatabaseServerName and DatabaseName keep whatever
                    // DBInfo's constructor gives them.
                    dbInfo.DatabaseServerName = subKey.GetValue("DatabaseServerName", true).ToString();
                    dbInfo.DatabaseName = subKey.GetValue("DatabaseName", true).ToString();
                }
            }
            catch (Exception)
            {
            }

            return dbInfo;
        }


        public static string GetFQDN()
        {
            string DomainName = "";
            string strFqdn = "";

            try
            {
                DomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                strFqdn = Dns.GetHostName();

                // For example, host "web01" and domain "ad.local" give ".ad.local". The host does
                // not end with it, so the result is "web01.ad.local". With no domain the suffix is
                // just ".", giving "web01.".
                DomainName = "." + DomainName;

                if (!strFqdn.EndsWith(DomainName))
                {
                    strFqdn = strFqdn + DomainName;
                }
            }
            catch (Exception)
            {

            }
            // If an exception occurs after GetHostName, the bare host name is returned.
            return strFqdn;
        }

        public static string GetOSVersion()
        {
            string osVersion = "";
            string osName = "";

            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true);

                if (null != subKey)
                {
                    // Returns a name such as "Windows Server 2012 R2 Datacenter";
                    // IISWork.SetAppPool tests substrings of it.
                    osVersion = subKey.GetValue("ProductName", true).ToString();
                }
            }
            catch (Exception)
            {
                
            }

            return osVersion;
        }
        #endregion
    }
}
