using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Obrotro.Utils.Kernel32
{
    public static class Authorization
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(string lpSystemName, byte[] Sid, StringBuilder lpName, ref uint cchName, StringBuilder lpReferencedDomainName, ref uint cchReferencedDomainName, out int peUse);

        /// <summary>
        /// Looks up the account and domain names of a SID given in string form (S-1-5-...) on
        /// the local machine. Returns false if the system cannot map the SID.
        /// </summary>
        public static bool GetAccountNameFromSid(string sid, ref string domainName, ref string accountName)
        {
            var securityIdentifier = new SecurityIdentifier(sid);
            byte[] binarySid = new byte[securityIdentifier.BinaryLength];
            securityIdentifier.GetBinaryForm(binarySid, 0);

            uint nameLength = 256;
            uint domainLength = 256;
            var name = new StringBuilder((int)nameLength);
            var domain = new StringBuilder((int)domainLength);
            int use;
            if (!LookupAccountSid(null, binarySid, name, ref nameLength, domain, ref domainLength, out use))
            {
                return false;
            }
            domainName = domain.ToString();
            accountName = name.ToString();
            return true;
        }
    }
}
