/*
 * Pairs a regular expression over machine names with a SID string: IsMatch tests a name against
 * the pattern, and Sid is the value tied to that pattern.
 */
using System.Text.RegularExpressions;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class AdHocMachineSid
    {
        public AdHocMachineSid(Regex regex, string sid)
        {
            _regex = regex;
            Sid = sid;
        }

        private readonly Regex _regex;
        public string Sid { get; private set; }

        public bool IsMatch(string machineName)
        {
            return _regex.IsMatch(machineName);
        }
    }
}
