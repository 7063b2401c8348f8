using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.Win32;
using Ralrelia.Guest.Core.Registry;
using IRegKey = Uni.Core.Interfaces.IRegKey;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
  public class OemRegistryUpdater : IOemRegistryUpdater
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
    private readonly IBackupRegistryRoot _registryRoot;
    /// <summary>
    /// Matches one to three digits after "oem", case-insensitively, anywhere in the text, so
    /// "OEM12.INF" yields group 1 = "12".
    /// </summary>
    private readonly Regex _oemMatchRegex = new Regex(@"oem(\d{1,3})\.inf", RegexOptions.IgnoreCase);

    public OemRegistryUpdater(IBackupRegistryRoot registryRoot)
    {
      _registryRoot = registryRoot;
    }

    /// <summary>
    /// Walks the specified key and updates all references to OEM drivers
    /// according to the provided mapping.
    /// </summary>
    /// <param name="keyName">The key to process.</param>
    /// <param name="files2Boot"> </param>
    public void UpdateKey(string keyName, List<OemFileInfo> files2Boot)
    {
      Log.InfoFormat("UpdateKey: {0}", keyName);
      var elapsed = WalkKey(
        keyName,
        (k, sk) => CheckForRenamedKey(k, sk, files2Boot),
        (k, curValName) =>
        {
          // Fixup driver references in CurrentControlSet based on OEM mapping information.
          // Whole Windows key is traversed after DISM driver install.
          // DISM driver install moves files to new OEM numbers but does not update registry references.
          // This code checks values and fixes up OEM references.
          switch(k.GetValueKind(curValName))
          {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
              // Some string values contain driver references, in particular Linkage\Bind and Linkage\Export lines.
              // Check each string directly contained in the values.
              foreach(var file in files2Boot)
              {
                FindAndReplaceSubstrInValue(k, curValName, file.Number, file.NewNumber);
              }
              break;
            case RegistryValueKind.MultiString:
              // Some string values contain driver references, in particular Linkage\Bind and Linkage\Export lines.
              // Check each string contained in the multistrings.
              foreach(var file in files2Boot)
              {
                FindAndReplaceSubstrInValue(k, curValName, file.Number, file.NewNumber);
              }
              break;
          }
          // Some value names have drivers in them, for example Linkage\UpperFilters lines of storage drivers
          // because the driver reference is stored as part of the value name.
          // These names are to be renamed on the same rule.
          CheckForRenamedValue(k, curValName, files2Boot);
        }
        );
      Log.InfoFormat("Updated the key {0} in {1} ms.", keyName, elapsed.TotalMilliseconds);
    }

        /// <summary>
        /// Walks the specified key and deletes all values whose name or text
        /// refers to an OEM driver file.
        /// </summary>
        /// <param name="keyName">The key to process.</param>
        public void ScanKeyAfterUpgrade(string keyName)
        {
            var elapsed = WalkKey(
              keyName,
              (k, sk) => sk,
              (k, curValName) =>
              {
                  // A value whose name refers to an OEM file is deleted without reading its data.
                  if (IsOemInText(curValName))
                  {
                      DeleteValue(k, curValName);
                      return;
                  }
                  switch (k.GetValueKind(curValName))
                  {
                      case RegistryValueKind.String:
                      case RegistryValueKind.ExpandString:
                          if (IsOemInText( (string)k.GetValue(curValName, "", RegistryValueOptions.DoNotExpandEnvironmentNames)))
                          {
                              DeleteValue(k, curValName);
                              return;
                          }
                          break;
                      case RegistryValueKind.MultiString:
                          // A null or non-array result is treated as no match.
                          var value = k.GetValue(curValName, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string[];
                          if (value?.Any(IsOemInText) == true)
                          {
                              DeleteValue(k, curValName);
                          }

                          break;
                  }
              }
              );
            Log.InfoFormat("Scanned the key {0} after upgrade in {1} ms.", keyName, elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, so deep keys cannot overflow the call
        /// stack. Returns the elapsed time for logging.
        /// </summary>
        private TimeSpan WalkKey(string keyName, Func<IRegKey, string, string> processSubKeyName, Action<IRegKey, string> processValue)
        {
            var watch = Stopwatch.StartNew();
            var keys = new Stack<string>();
            keys.Push(keyName);
            while(keys.Count > 0)
            {
                var curKeyName = keys.Pop();
                try
                {
                    // Iterate over all child keys, recursively analyze.
                    using (var curKey = _registryRoot.LocalMachine.OpenSubKey(curKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                            if (curKey == null)
                            {
                                continue;
                            }

                            foreach (var subKey in curKey.GetSubKeyNames())
                            {
                                // The child path is built from the name the callback returns, so a
                                // key renamed by CheckForRenamedKey is visited under its new name.
                                keys.Push(curKeyName + @"\" + processSubKeyName(curKey, subKey));
                            }

                            // Set of value names is copied to another collection
                            // because can't rename while enumerating.
                            foreach (var curValName in curKey.GetValueNames())
                            {
                                processValue(curKey, curValName);
                            }
                    }
                }
                catch(Exception e)
                {
                    Log.ErrorFormat("An exeption caught during OEM driver processing {0}. Details {1}", curKeyName, e);
                    // The error in fixing up one subkey does not normally render the whole system unbootable.
                    // Keep going.
                }
            }
            return watch.Elapsed;
        }
        private void DeleteValue(IRegKey k, string curValName)
        {
            Log.DebugFormat("Deleting the value {0}.{1}", k.Name, curValName);
            // Passing false means a missing value does not throw.
            k.DeleteValue(curValName, false);
        }
        private bool IsOemInText(string txt)
        {
            return _oemMatchRegex.Match(txt).Success;
        }
        /// <summary>
        /// Returns the name to descend into: the new name on a successful rename, otherwise the
        /// original name.
        /// </summary>
        private string CheckForRenamedKey(IRegKey regKeyParent, string subKeyName, List<OemFileInfo> files2Boot)
        {
            string newSubKeyName;
            if (!ReplaceOemNumberIfNeeded(subKeyName, files2Boot, out newSubKeyName))
            {
                return subKeyName;
            }

            if (regKeyParent.RenameSubKey(subKeyName, newSubKeyName))
            {
                Log.DebugFormat(@"Renamed the registry key {0}.{1} -> {2}", regKeyParent.Name, subKeyName, newSubKeyName);
                return newSubKeyName;
            }
            Log.ErrorFormat(@"Unable to rename registry key {0}.{1} -> {2}", regKeyParent.Name, subKeyName, newSubKeyName);
            return subKeyName;
        }
        /// <summary> Some value names have drivers in them, for example Linkage\UpperFilters lines of storage drivers
        /// because the driver reference is stored as part of the value name.
        /// These names are to be renamed on the same rule as registry keys.
        /// </summary>
        private void CheckForRenamedValue(IRegKey regKey, string curValName, List<OemFileInfo> files2Boot)
        {
            string newValName;
            if (!ReplaceOemNumberIfNeeded(curValName, files2Boot, out newValName))
            {
                return;
            }
            // Data is read without expanding environment names, so an ExpandString keeps its
            // unexpanded text when it is written back.
            var value = regKey.GetValue(curValName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var valueKind = regKey.GetValueKind(curValName);
            // Any existing value under the new name is removed first, so the copy replaces it.
            regKey.DeleteValue(newValName, false);
            // The value is written under the new name before the old one is removed, so a failed
            // write still leaves the old value in place.
            regKey.SetValue(newValName, value, valueKind);
            // DeleteValue shortcircuits to false if the value doesn't exist.
            // Old name may not have existed. Not a big problem, just has to be handled.
            regKey.DeleteValue(curValName, false);
            Log.DebugFormat(@"Renamed the registry value {0} -> {1}", curValName, newValName);
        }
        /// <summary> Given a name containing a driver number, produces new name with new number
        /// according to the given mapping.
        /// </summary>
        /// <remarks> Driver findings are not based on OemFileInfo.Name to handle corner cases.
        /// For example, storage driver must not match any vendor or display driver.
        /// "vendor_driver=bus-standard-pci.pnp8086pct101.inf" is missing in DISM array before reboot.
        /// On the next reboot a vendor driver
        /// "vendor_driver=bus-standard-pci.pnp8086pct101.inf_86a4e8ff0983ee9b_7d0e7e3a8cdcb9cb" is found incorrectly
        /// and mapped to the missing and unmapped "oem3.inf", which is a storage driver.
        /// </remarks>
        private bool ReplaceOemNumberIfNeeded(string name, List<OemFileInfo> files2Boot, out string newName)
        {
            newName = name;
            var m = _oemMatchRegex.Match(name);
            if (!m.Success)
            {
                return false;
            }
            var origSubString = m.Groups[0].Value;
            // The regex allows at most three digits, so this parse cannot overflow.
            var oemNumberOld = int.Parse(m.Groups[1].Value);
            // Only the first mapping entry with this old number is used. A name with no entry is
            // left unchanged.
            var fileInfo = files2Boot.Find(x => x.Number == oemNumberOld);
            if(fileInfo == null)
            {
                return false;
            }
            // Example: "oem3.inf" mapped to NewNumber 7 gives "oem7.inf".
            string oemFileNameNew = string.Format(@"oem{0}.inf", fileInfo.NewNumber);
            // The matched text is used as a pattern, and its "." matches any character. Every
            // occurrence of that text in the name is replaced, but only the first OEM reference
            // found decides the mapping.
            newName = Regex.Replace(name, origSubString, oemFileNameNew);
            return true;
        }
        private void FindAndReplaceSubstrInValue(IRegKey k, string valName, int oemNumberOld, int oemNumberNew)
        {
            // The dot is escaped so that "oem3.inf" does not match text such as "oem3xinf". The
            // number can still match inside a longer one: old number 3 also matches the end of
            // "oem13.inf".
            var substr = string.Format(@"oem{0}\.inf", oemNumberOld);
            var newSubstr = string.Format(@"oem{0}.inf", oemNumberNew);
            var value = k.GetValue(valName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            var strValue = value as string;
            if (strValue == null)
            {
                var ul = value as string[];
                if (ul == null)
                {
                    return; // Value is some non-textual data.
                }
                // Each element is processed in turn, because `|| m` evaluates the replacement
                // before the accumulated flag. The value is written once, and only if at least one
                // element changed.
                if(Enumerable.Range(0, ul.Length).Aggregate(false, (m, i) => FindAndReplaceSubstrInValue(ref ul[i], substr, newSubstr) || m))
                {
                    Log.DebugFormat(@"Setting registry value for {0}[{1}]={2}", k.Name, valName, string.Join(@",", ul));
                    k.SetValue(valName, ul);
                }
                return;
            }
            if (!FindAndReplaceSubstrInValue(ref strValue, substr, newSubstr))
            {
                return; // Not found, do not need to replace.
            }
            Log.DebugFormat(@"Setting registry value for {0}[{1}]={2}", k.Name, valName, strValue);
            k.SetValue(valName, strValue);
        }

        /// <summary>
        /// Replaces every case-insensitive match and reports whether any match was found.
        /// </summary>
        private static bool FindAndReplaceSubstrInValue(ref string value, string substr, string newSubstr)
        {
            bool modified = false;
            value = Regex.Replace(value,
                substr,
                m =>
                {
                    modified = true;
                    return newSubstr;
                },
                RegexOptions.IgnoreCase);
            return modified;
        }
    }
}
