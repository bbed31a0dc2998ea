using System;
using System.Globalization;
using System.Security.Cryptography;

namespace MM.Models
{
    /// <summary>
    /// The site's licence: the key that MMConfig's rocco.GetKey makes, kept in the appSetting Splinter
    /// </summary>
    public class Quarovel : MMConfig.rocco
    {
        private const string LicenseKey = "LICENSE_KEY_PLACEHOLDER";

        public bool LicenseValid { get; set; }
        public int NumberOfDayRemaining { get; set; }

        /// <summary>
        /// The installed key's licence; no key, or one that doesn't decrypt, gives an invalid licence
        /// </summary>
        public static Quarovel CheckLicense()
        {
            try
            {
                return InstallKey(SiteGlobal.Setting("Splinter"));
            }
            catch (Exception)
            {
                // A fresh Quarovel has LicenseValid false and NumberOfDayRemaining 0.
                return new Quarovel();
            }
        }

        /// <summary>
        /// The licence of a key: its first part decrypts to "1", its last to the expiry date. Decryption errors pass to the caller
        /// </summary>
        public static Quarovel InstallKey(string key)
        {
            string[] parts = key.Split('-');
            // Only the first and last dash-separated parts are read. A key with no dash uses its
            // single part for both checks.
            bool genuine = Decrypt(parts[0]) == "1";
            // The decrypted expiry must be a full month name, a two-digit day and a four-digit
            // year in the server's current culture, or ParseExact throws.
            DateTime expiry = DateTime.ParseExact(Decrypt(parts[parts.Length - 1]), "MMMM dd, yyyy", CultureInfo.CurrentCulture);

            return new Quarovel
            {
                LicenseValid = genuine && expiry > DateTime.Now,
                NumberOfDayRemaining = (expiry - DateTime.Today).Days
            };
        }

        /// <summary>
        /// TurtleOut; Mono's errors for a part that isn't Base-64 or a whole number of blocks get the messages .NET gives them, which SetKey expects
        /// </summary>
        private static string Decrypt(string part)
        {
            try
            {
                return TurtleOut(part, LicenseKey);
            }
            catch (FormatException ex)
            {
                throw new FormatException("Invalid length for a Base-64 char array or string.", ex);
            }
            catch (ArgumentException ex)
            {
                throw new CryptographicException("Length of the data to decrypt is invalid.", ex);
            }
        }
    }
}
