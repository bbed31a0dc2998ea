/*
 * Provides string encryption helpers, Application event log writing, generation of a two-part key
 * value, and a domain credential check. TurtleIn and TurtleOut are inverses. Both hash the ASCII
 * key string with MD5 to get a 16-byte TripleDES key and use ECB mode, so text encrypted with one
 * key string decrypts only with that same string. GetKey builds its value from two TurtleIn
 * outputs, and IISWork stores it in the Splinter setting when that setting is empty.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Security.Cryptography;

using System.Net.NetworkInformation;
using System.IO.Compression;
using Microsoft.EnterpriseManagement.Exceptions;
using System.Management;
using System.Management.Instrumentation;

namespace MMConfig
{
    public class rocco
    {
        public static string TurtleIn(string Plaintext, string Key)
        {
            Byte[] Results = new Byte[0];
            TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, which is a valid two-key TripleDES key length.
            TDESAlgorithm.Key = HashProvider.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(Key));
            TDESAlgorithm.Mode = CipherMode.ECB;
            ICryptoTransform Encryptor = TDESAlgorithm.CreateEncryptor();
            // ASCII encoding replaces any non-ASCII character with '?', so such characters do not
            // come back after decryption.
            Byte[] DataToEncrypt = ASCIIEncoding.ASCII.GetBytes(Plaintext);
            // The default PKCS7 padding rounds the output up to 8-byte blocks. For example, 5
            // characters become 8 bytes, which Base64 encodes as 12 characters.
            Results = Encryptor.TransformFinalBlock(DataToEncrypt, 0, DataToEncrypt.Length);
            return Convert.ToBase64String(Results);
        }
        public static string TurtleOut(string base64Text, string Key)
        {
            Byte[] Results = new Byte[0];
            TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
            TDESAlgorithm.Key = HashProvider.ComputeHash(ASCIIEncoding.ASCII.GetBytes(Key));
            TDESAlgorithm.Mode = CipherMode.ECB;
            ICryptoTransform Decryptor = TDESAlgorithm.CreateDecryptor();
            Results = System.Convert.FromBase64String(base64Text);
            return ASCIIEncoding.ASCII.GetString(Decryptor.TransformFinalBlock(Results, 0, Results.Length));
        }
        public static void CreateEventLog(string eventInfo)
        {
            string sSource;
            string sLog;
            string sEvent = eventInfo;

            sSource = "SCOMMMConfig";
            sLog = "Application";

            // Creating an event source needs administrative rights; after the first run the source
            // exists and this step is skipped.
            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, sLog);

            // Each entry is written as Information with event id 411.
            EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information, 411);
        }
        public static string GetKey()
        {
            // The first part is the encryption of "1".
            string encDate = TurtleIn("1", "LICENSE_KEY_PLACEHOLDER");
            string expiration;
            DateTime fDate = DateTime.Now;
            fDate = fDate.AddDays(30);
            // The second part encrypts the date 30 days from now as a month name, a two-digit day
            // and a four-digit year; the month name follows the current culture.
            expiration = TurtleIn (fDate.ToString("MMMM dd, yyyy"), "LICENSE_KEY_PLACEHOLDER");
            // Base64 output never contains '-', so splitting the result on '-' recovers the two
            // parts.
            return encDate + "-" + expiration;
        }
        
        public static bool CheckADuser(string userName, string passWord, string myDomain)
        {
            bool valid = false;
            // Establish domain context
            using (var context = new PrincipalContext(ContextType.Domain, myDomain))
            {
                // Validate credentials
                valid = context.ValidateCredentials(userName, passWord, ContextOptions.Negotiate);
            }
            return valid;
        }
    }
}
