using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.WCF;

namespace Torrozo.Core.Account
{
    /// <summary>
    /// Checks a user name and password against Config/Account.xml, where each account keeps the
    /// SHA-256 of its password. The last user logged in is the current user.
    /// </summary>
    public class AccountService : IAccountService
    {
        public static string CurrentUser { get; private set; } = string.Empty;

        public bool Login(string userName, string password)
        {
            var hash = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password ?? "")).Select(b => b.ToString("x2")));
            var ok = false;
            if (!string.IsNullOrEmpty(userName))
            {
                foreach (var account in XDocument.Load(PathManager.GetCfgDir() + "Account.xml").Root.Elements("Account"))
                {
                    if ((string)account.Attribute("Name") == userName &&
                        string.Equals((string)account.Attribute("Password"), hash, StringComparison.OrdinalIgnoreCase))
                        ok = true;
                }
            }
            LOG.Info($"login {userName}: {(ok ? "accepted" : "refused")}");
            if (ok)
                CurrentUser = userName;
            return ok;
        }
    }
}
