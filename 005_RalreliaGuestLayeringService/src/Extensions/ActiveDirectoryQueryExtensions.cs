/*
 * Extension methods that turn Windows SID strings into account names, falling back to the SID
 * itself when translation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Uni.Core.Base;

namespace Ralrelia.Guest.LayeringService.Extensions
{
    public static class ActiveDirectoryQueryExtensions
    {
        public static IEnumerable<string> ConvertSidsToNames(this IEnumerable<string> sidList)
        {
            // ToList runs every translation now, so lookups happen once instead of on each
            // enumeration.
            return sidList.Select(SidToName).ToList();
        }

        public static string SidToName(this string sid)
        {
            try
            {
                // A malformed SID throws here, and an unmapped one throws in Translate; both cases
                // end in the catch.
                SecurityIdentifier securityIdentifier = new SecurityIdentifier(sid);
                IdentityReference translation = securityIdentifier.Translate(typeof(NTAccount));
                return translation.Value;
            }
            catch (Exception)
            {
                // do not log exception and return sid if sid could not be translated
                return sid;
            }
        }

    }
}
