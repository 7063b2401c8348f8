/*
 * Turns a machine association file into a list of AdHocMachineSid entries, each pairing a compiled
 * name pattern with a SID, on top of the DependentDataSource base that supplies the file.
 * Wildcards become anchored, case-insensitive regexes that are cached. Any entry that fails is
 * logged to both logs and dropped, while the rest are kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using log4net.Core;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Logging;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class MachineAssociationDataSource : DependentDataSource<IEnumerable<AdHocMachineSid>, MachineAssociationFile>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Keyed by the raw wildcard text, so repeated Translate calls reuse compiled regexes
        /// instead of compiling again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Regex> _wildCardToRegexCache = new ConcurrentDictionary<string, Regex>();

        public MachineAssociationDataSource(IDataSource<MachineAssociationFile> source)
            : base(source)
        {
        }

        protected override IEnumerable<AdHocMachineSid> Translate(MachineAssociationFile source)
        {
            var adHocAssociations = new List<AdHocMachineSid>();

            foreach (var association in source.MachineAssociations)
            {
                try
                {
                    // Throwing here sends an empty wildcard into the same log-and-skip handling as
                    // any other bad entry.
                    if (string.IsNullOrEmpty(association.NameWildcard))
                        throw new ArgumentNullException("NameWildcard", "MachineAssociation.NameWildcard cannot be null or empty");

                    adHocAssociations.Add(new AdHocMachineSid(_wildCardToRegexCache.GetOrAdd(association.NameWildcard, CleanupAndCompileRegEx), association.Sid));
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Ignoring machine association assignment due to exception. ([{0}] [{1}]): {2}", association.Sid, association.NameWildcard, ex);
                    EventLog.InfoFormat("Ignorning machine association specified for SID ({0}) due to parsing error. See log for additional details.", association.Sid);
                }
            }

            return adHocAssociations;
        }

        private Regex CleanupAndCompileRegEx(string nameWildcard)
        {
            // Only * is converted, and other characters pass through as regex syntax. So "web-*"
            // becomes "^web-.*$", and a "." in the wildcard matches any character.
            var regExString = string.Format("^{0}$", nameWildcard.Replace("*", ".*"));
            return new Regex(regExString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }
}
