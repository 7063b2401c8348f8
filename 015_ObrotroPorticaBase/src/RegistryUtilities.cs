using System;
using System.Security.AccessControl;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Security;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Helper class for performing administrative operations on regkeys.
    /// </summary>
    public static class RegistryUtilities
    {
        /// <summary>
        /// Creates a new registry key.
        /// </summary>
        /// <exception cref="ArgumentNullException">regKey was null.</exception>
        /// <exception cref="ArgumentException">Something is wrong with the regKey.</exception>
        /// <exception cref="SecurityException">The user does not have the permissions required to create the registry key.</exception>
        /// <exception cref="ObjectDisposedException">The RegistryKey has been closed (closed keys cannot be accessed).</exception>
        /// <exception cref="UnauthorizedAccessException">RegistryKey cannot be written to because of improper access permissions to the registry.</exception>
        /// <exception cref="IOException">The RegistryKey containing the specified subKey has been marked for deletion. OR A system error occurred, for example if the current key has been deleted.</exception>
        public static void CreateRegKey(string regKey, RegistryKeyPermissionCheck registryKeyPermissionCheck, RegistrySecurity registrySecurity)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey regValue = null;
            // An empty or null key is only logged here and the call still proceeds, so
            // CreateSubKey raises the argument exception that the handlers below log and rethrow.
            if (string.IsNullOrEmpty(regKey))
            {
                ft.Log(string.Format("CreateRegKey: Key is null"));
            }

            try
            {
                // CreateSubKey opens the key if it already exists, so calling this twice for the
                // same path is harmless; the returned handle is closed in the finally block.
                regValue = Registry.LocalMachine.CreateSubKey(regKey, registryKeyPermissionCheck, registrySecurity);

                if (regValue != null)
                {
                    ft.Log("CreateRegKey: Key {0} created successfully", regKey);
                }
                else
                {
                    ft.Log("CreateRegKey: Key {0} creation failed", regKey);
                }
            }
            catch (ArgumentNullException argNullExcep)
            {
                ft.Log("CreateRegKey failed {0}:  null reference. {1}", regKey, argNullExcep.Message);
                // Every handler logs and rethrows, so callers see the original exception type
                // listed in the summary; the separate catches only vary the log text.
                throw;
            }
            catch (ArgumentException argExcep)
            {
                ft.Log("CreateRegKey failed {0}: Possibly due to invalid permissions value. {1}", regKey, argExcep.Message);
                throw;
            }
            catch (SecurityException securityExcep)
            {
                ft.Log("CreateRegKey failed {0}: The user does not have the permissions required to create/open the registry key. {1}", regKey,securityExcep.Message);
                throw;
            }
            catch (ObjectDisposedException objectDispExcep)
            {
                ft.Log("CreateRegKey failed {0}: The RegistryKey on which this method is being invoked is closed (closed keys cannot be accessed). {1}", regKey, objectDispExcep.Message);
                throw;
            }
            catch (UnauthorizedAccessException unauthAccessExcep)
            {
                ft.Log("CreateRegKey failed {0}: The RegistryKey cannot be written to. It may not have been opened as a writable key, or the user does not have the necessary access rights. {1}", regKey, unauthAccessExcep.Message);
                throw;
            }
            catch (IOException ioexcep)
            {
                ft.Log("CreateRegKey failed {0}: Nesting level exceeds 510 OR maybe a system error. {1}", regKey, ioexcep.Message);
                throw;
            }
            catch (Exception ex)
            {
                ft.Log("CreateRegKey failed {0}: Unknown Exception {1}", regKey, ex.Message);
                throw;
            }
            finally
            {
                // The handle is released even when an exception is being rethrown, which keeps
                // registry handles from leaking on failure.
                if (regValue != null)
                {
                    regValue.Close();
                }

                ft.Exit();
            }
        }
        
        /// <summary>
        /// Gets the value associated with the specified name. Returns null if the name/value pair
        /// does not exist in the registry.
        /// </summary>
        /// <exception cref="ArgumentNullException">regKey or keyName is null.</exception>
        /// <exception cref="ArgumentException">name is longer than the maximum length allowed (255 characters).</exception>
        /// <exception cref="SecurityException">The user does not have the permissions required to read from the registry key.</exception>
        /// <exception cref="ObjectDisposedException">The RegistryKey that contains the specified value is closed (closed keys cannot be accessed).</exception>
        /// <exception cref="IOException">The RegistryKey that contains the specified value has been marked for deletion.</exception>
        /// <exception cref="UnauthorizedAccessException">The user does not have the necessary registry rights.</exception>
        public static object GetRegValue(string regKey, string keyName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey regValue = null;
            object retVal = null;
            try
            {
                // Unlike the other helpers, this method swallows every exception and returns null,
                // so a null result can mean a missing key, a missing value or a failed read.
                regValue = Registry.LocalMachine.OpenSubKey(regKey);
                if (regValue != null)
                {
                    ft.Log("GetRegValue: Key Opened successfully. {0}", regKey);
                    // GetValue returns null when the named value is absent, which is why a null
                    // here is logged rather than treated as an error.
                    retVal = regValue.GetValue(keyName);
                    if (retVal == null)
                    {
                        ft.Log("GetRegValue: GetValue() failed {0} {1}", regKey, keyName);
                    }
                    else
                    {
                        ft.Log("GetRegValue: Key Name queried successfully {0} {1}", regKey, keyName);
                    }
                }
            }
            catch (ArgumentNullException argNullExcep)
            {
                ft.Log("GetRegValue failed {0}:  null reference. {1}", regKey, argNullExcep.Message);
            }
            catch (ArgumentException argExcep)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : name is longer than the maximum length allowed (255 characters). {2}", regKey, keyName, argExcep.Message);
            }
            catch (SecurityException securityExcep)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : The user does not have the permissions required to read from the registry key. {2}", regKey, keyName, securityExcep.Message);
            }
            catch (ObjectDisposedException objectDispExcep)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, objectDispExcep.Message);
            }
            catch (IOException ioexcep)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value has been marked for deletion. {2}", regKey, keyName, ioexcep.Message);
            }
            catch (UnauthorizedAccessException unaccessexcep)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : The user does not have the necessary registry rights. {2}", regKey, keyName, unaccessexcep.Message);
            }
            catch (Exception ex)
            {
                ft.Log("GetRegValue failed {0}: KeyName {1} : Unknown Exception {2}", regKey, keyName, ex.Message);
            }
            finally
            {
                if (regValue != null)
                {
                    regValue.Close();
                }
            }

            // Exit is outside the finally block, so it is reached on every path only because all
            // exceptions are caught above.
            ft.Exit();
            return retVal;
        }

        
        /// <summary>
        /// Sets the regKeyName to the specified value. CreateRegKey should be called prior to using this to make sure the key exists.
        /// </summary>
        /// <exception cref="ArgumentNullException">regKey or keyName is null.</exception>
        /// <exception cref="ArgumentException">name is longer than the maximum length allowed (255 characters). OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly.</exception>
        /// <exception cref="SecurityException">The user does not have the permissions required to wtite to the registry key.</exception>
        /// <exception cref="ObjectDisposedException">The RegistryKey that contains the specified value is closed (closed keys cannot be accessed).</exception>
        /// <exception cref="UnauthorizedAccessException">The RegistryKey is read-only, and cannot be written to.</exception>
        /// <exception cref="IOException">The RegistryKey that contains the specified value has been marked for deletion. OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003.</exception>
        public static void SetRegValue(string regKey, string keyName, object value, RegistryValueKind regValueKind)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey regValue = null;
            // As in CreateRegKey, an empty key is only logged; OpenSubKey then throws and the
            // handler rethrows.
            if (string.IsNullOrEmpty(regKey))
            {
                ft.Log(string.Format("SetRegValue: Key is null."));
            }

            try
            {
                // The key is opened writable and is not created; when it is missing nothing is
                // written and no error is raised, so CreateRegKey must run first.
                regValue = Registry.LocalMachine.OpenSubKey(regKey, true);
                if (regValue != null)
                {
                    ft.Log("SetRegValue: Key Opened successfully for write. {0}", regKey);
                    regValue.SetValue(keyName, value, regValueKind);
                    ft.Log("SetRegValue: Registry value {0} set successfully {1} {2}", value, regKey, keyName);
                }
            }
            catch(ArgumentNullException agNullExcep)
            {
                ft.Log("SetRegValue failed {0}:  null reference. {1}", regKey, agNullExcep.Message);
                throw;
            }
            catch (ArgumentException argExcep)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: name is longer than the maximum length allowed (255 characters) OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly. {3}", regKey, keyName, value, argExcep.Message);
                throw;
            }
            catch (SecurityException securityExcep)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: The user does not have the permissions required to wtite to the registry key. {3}", regKey, keyName, value, securityExcep.Message);
                throw;
            }
            catch (ObjectDisposedException objectDispExcep)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {3}", regKey, keyName, value, objectDispExcep.Message);
                throw;
            }
            catch (UnauthorizedAccessException unaccessExcep)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey is read-only, and cannot be written to. {3}", regKey, keyName, value, unaccessExcep.Message);
                throw;
            }
            catch (IOException ioexcep)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value has been marked for deletion OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003. {3}", regKey, keyName, value, ioexcep.Message);
                throw;
            }
            catch (Exception ex)
            {
                ft.Log("SetRegValue failed {0}: KeyName {1} : Value {2}: Unknown Exception {3}", regKey, keyName, value, ex.Message);
                throw;
            }
            finally
            {
                if (regValue != null)
                {
                    regValue.Close();
                }

                ft.Exit();
            }
        }

        /// <summary>
        /// Deletes the specified regKey/KeyName.
        /// </summary>
        /// <exception cref="ArgumentNullException">regKey or keyName is null.</exception>
        /// <exception cref="ArgumentException">KeyName is null OR name is longer than the maximum length allowed (255 characters)</exception>
        /// <exception cref="SecurityException">The user does not have the permissions required to access the registry key in the specified mode.</exception>
        /// <exception cref="ObjectDisposedException">The RegistryKey that contains the specified value is closed (closed keys cannot be accessed).</exception>
        /// <exception cref="UnauthorizedAccessException">The RegistryKey being manipulated is read-only.</exception>
        public static bool DeleteRegValue(string regKey, string keyName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey regValue = null;
            bool status = false;
            
            try
            {
                // A missing key leaves status false without throwing, so false means the key was
                // absent rather than that deletion failed.
                regValue = Registry.LocalMachine.OpenSubKey(regKey, true);
                if (regValue != null)
                {
                    // Passing false means a missing value is not an error, so status is true
                    // whenever the key exists, whether or not the value was there.
                    regValue.DeleteValue(keyName, false);
                    ft.Log("DeleteRegValue: Deleted {0} keyName:{1} successfully.", regKey, keyName);
                    status = true;
                }
            }
            catch (ArgumentNullException agNullExcep)
            {
                ft.Log("DeleteRegValue failed {0}:  null reference. {1}", regKey, agNullExcep.Message);
                throw;
            }
            catch (ArgumentException argExcep)
            {
                ft.Log("DeleteRegValue failed {0}: KeyName {1}: name is longer than the maximum length allowed (255 characters) OR is a null value. {2}", regKey, keyName, argExcep.Message);
                throw;
            }
            catch (SecurityException securityExcep)
            {
                ft.Log("DeleteRegValue failed {0}: KeyName {1}: The user does not have the permissions required to access the registry key in the specified mode. {2}", regKey, keyName, securityExcep.Message);
                throw;
            }
            catch (ObjectDisposedException objectDispExcep)
            {
                ft.Log("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, objectDispExcep.Message);
                throw;
            }
            catch (UnauthorizedAccessException unaccessExcep)
            {
                ft.Log("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey being manipulated is read-only. {2}", regKey, keyName, unaccessExcep.Message);
                throw;
            }
            catch (Exception ex)
            {
                ft.Log("DeleteRegValue failed {0}: KeyName {1}: Unknown Exception {2}", regKey, keyName, ex.Message);
                throw;
            }
            finally
            {
                if (regValue != null)
                {
                    regValue.Close();
                }
            }

            // Exit sits after the finally block, so it is skipped whenever an exception is
            // rethrown.
            ft.Exit();
            return status;
        }

        /// <summary>
        /// Returns true if the reg key matches with the given regvalue
        /// False if the regvalue doesn't exist as well.
        /// </summary>
        /// <param name="regKey">registry key</param>
        /// <param name="regValue">registry value</param>
        /// <param name="value">Value to compare</param>
        /// <returns>Returns true if the registry value matches the given value</returns>
        public static bool CheckRegValue(string regKey, string regValue, object value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(regKey);
                if (key != null)
                {
                    // A missing value yields null and the method returns false, matching the
                    // summary that an absent value never counts as a match.
                    object val = key.GetValue(regValue, null);
                    if (val == null)
                        return false;

                    Type type = val.GetType();
                    // Only int and string values are compared; any other registry type, such as
                    // binary or multi-string data, falls through to the final false.
                    if (type == typeof(int))
                        return ((int)val == (int)value);
                    else if (type == typeof(string))
                        return ((string)val).Equals((string)value, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (InvalidCastException e)
            {
                ft.Log("CheckRegValue: Type casting error reading registry value.\n{0}", e.ToString());
                throw;
            }
            catch (Exception e)
            {
                ft.Log("CheckRegValue: Error checking reg key, could not read registry key.\n{0}", e.ToString());
                throw;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            ft.Exit();
            return false;
        }

        /// <summary>
        /// Check whether reg key exists or not.
        /// Useful to find old CP details and remove if not required.
        /// </summary>
        /// <param name="regKey">regkey</param>
        /// <returns>Returns true if the regkey exists</returns>
        public static bool CheckRegKeyExists(string regKey)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            RegistryKey localMachineKey = null;
            bool regKeyExists = false;
            try
            {
                localMachineKey = Registry.LocalMachine.OpenSubKey(regKey);
                if (localMachineKey != null)
                {
                    ft.Log("CheckRegKeyExists: RegKey {0}: Opened Registry Key successfully.", regKey);
                    regKeyExists = true;
                }
            }
            catch (SecurityException secexcep)
            {
                // Access denied still proves the key is present, so a SecurityException is
                // reported as existing rather than rethrown.
                regKeyExists = true;
                ft.Log("CheckRegKeyExists: RegKey {0}: The user does not have the permissions required to access the registry key in the specified mode. {1}", regKey, secexcep.Message);
            }
            catch (ArgumentNullException argnullexcep)
            {
                ft.Log("CheckRegKeyExists: Null reference. {0}", argnullexcep.Message);
                throw;
            }
            catch (ArgumentException argexcep)
            {
                ft.Log("CheckRegKeyExists: RegKey {0}: Name is longer than the maximum length allowed (255 characters). {1}", regKey, argexcep.Message);
                throw;
            }
            catch (ObjectDisposedException objDispExcep)
            {
                ft.Log("CheckRegKeyExists: RegKey {0}: The RegistryKey is closed (closed keys cannot be accessed). {1}", regKey, objDispExcep.Message);
                throw;
            }
            catch (Exception e)
            {
                ft.Log("CheckRegKeyExists: RegKey {0}: Unknown Exception. Error opening reg key. {1}", regKey, e.ToString());
                throw;
            }
            finally
            {
                if (localMachineKey != null)
                {
                    localMachineKey.Close();
                }
            }

            ft.Exit();
            return regKeyExists;
        }
    }
}
