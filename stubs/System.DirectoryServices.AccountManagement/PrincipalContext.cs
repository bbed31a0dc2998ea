// Stand-in for Active Directory (System.DirectoryServices.AccountManagement), a sign-in service that Mono
// doesn't have. It accepts only the accounts listed in the file named by the environment variable
// AD_STANDIN_ACCOUNTS, one "DOMAIN\user password" a line; with no such file it accepts no account.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain = 1 }

    public enum ContextOptions { Negotiate = 1 }

    public class PrincipalContext : IDisposable
    {
        private readonly string name;

        public PrincipalContext(ContextType contextType, string name)
        {
            this.name = name;
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            var accounts = Environment.GetEnvironmentVariable("AD_STANDIN_ACCOUNTS");
            if (string.IsNullOrEmpty(accounts) || !File.Exists(accounts)) return false;
            return File.ReadAllLines(accounts).Select(line => line.Split(new[] { ' ' }, 2)).Any(account => account.Length == 2
                && string.Equals(account[0], name + "\\" + userName, StringComparison.OrdinalIgnoreCase) && account[1] == password);
        }

        public void Dispose()
        {
        }
    }
}
