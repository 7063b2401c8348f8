using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices.ComTypes;

namespace Obrotro.Portica.ComServer
{
    /// <summary>
    /// Easily support classes that need class factories for COM support
    /// </summary>
    public class ComClassFactory
    {
        /// <summary>
        /// The cookie returned at registration; unregistering must pass it back.
        /// </summary>
        private int _registrationCookie;
        private bool _alreadyRegistered;
        private RegistrationServices _registrationServices = new RegistrationServices();

        /// <summary>
        /// Construct an object to manage participating in COM class factory support
        /// </summary>
        public ComClassFactory()
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod()).Exit();
        }

        /// <summary>
        /// Register a type as availble to COM clients, either locally or remotely.
        /// </summary>
        /// <param name="typeToRegister">Type that should be available through COM</param>
        public void RegisterTypeForComClients(Type typeToRegister)
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Each instance registers at most one type. A failed registration leaves the flag
            // false, so a retry on the same instance is allowed.
            if (AlreadyRegistered)
                throw (new InvalidOperationException("Type already registered with ComClassFactory instance"));

            try
            {
                // Registered as an out-of-process local server, with one class object serving all
                // clients.
                _registrationCookie = _registrationServices.RegisterTypeForComClients(typeToRegister, RegistrationClassContext.LocalServer, RegistrationConnectionType.MultipleUse);
                _alreadyRegistered = true;
            }
            catch (Exception e)
            {
                f.Except(e);
            }

            f.Exit();
        }


        /// <summary>
        /// Unregister a type as availble to COM clients
        /// </summary>
        public void UnregisterTypeForComClients()
        {
            FunctionTrace f = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (AlreadyRegistered == false)
                throw (new InvalidOperationException("No type previously registered with ComClassFactory instance"));

            try
            {
                // The flag is not cleared, so this instance cannot register again even after it
                // has unregistered.
                _registrationServices.UnregisterTypeForComClients(_registrationCookie);
            }
            catch (Exception e)
            {
                f.Except(e);
            }

            f.Exit();
        }


        /// <summary>
        /// True if a call to RegisterTypeAsComServer has been made
        /// </summary>
        public bool AlreadyRegistered
        {
            get
            {
                return _alreadyRegistered;
            }
        }

        #region Registry modification assistance
        // Class registration
        private static string GuidToRegistryString(Guid guid)
        {
            // Registry keys under CLSID and APPID hold GUIDs in braces, for example
            // "{6b29fc40-ca47-1067-b31d-00dd010662da}".
            return "{" + guid.ToString() + "}";
        }

        /// <summary>
        /// Call this during install to set up use of the class factory
        /// </summary>
        /// <param name="clsGuid">CLSID of the class</param>
        /// <param name="appGuid"></param>
        public static void RegisterToUseClassFactory(Guid clsGuid, Guid appGuid)
        {
            // Points CLSID\{clsid}\AppID at the AppID, so COM looks up the launch settings under
            // APPID.
            var classSubKeyName = _classIdRegistryPath + GuidToRegistryString(clsGuid);

            using (RegistryKey classKey = Registry.ClassesRoot.CreateSubKey(classSubKeyName))
            {
                classKey?.SetValue("AppID", GuidToRegistryString(appGuid));
            }
        }


        private static void AddAclToRegistry(RawAcl acl, RegistryKey key, String valueName)
        {
            // The descriptor is written in self-relative binary form, as the permission values
            // require, and the current user is its owner and group.
            var sd = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent |
                                               ControlFlags.SelfRelative, WindowsIdentity.GetCurrent().User,
                WindowsIdentity.GetCurrent().User, null, acl);
            var rawFormat = new byte[sd.BinaryLength];
            sd.GetBinaryForm(rawFormat, 0);
            key.SetValue(valueName, rawFormat, RegistryValueKind.Binary);
        }

        public static void RegisterClassFactory(Guid clsGuid, Guid appGuid, string applicationName, string serviceName, string filename, RawAcl accessAcl, RawAcl launchAcl)
        {
            RegisterToUseClassFactory(clsGuid, appGuid);

            // Application info

            using (RegistryKey appKey = Registry.ClassesRoot.CreateSubKey(_appIdRegistryPath + GuidToRegistryString(appGuid)))
            {
                if (appKey != null)
                {
                    // The name and LocalService are written only when a service name is given;
                    // that entry tells COM to start the server through that service.
                    if (serviceName != null)
                    {
                        appKey.SetValue("", applicationName);
                        appKey.SetValue("LocalService", serviceName);
                    }

                    if (accessAcl != null)
                    {
                        AddAclToRegistry(accessAcl, appKey, "AccessPermission");
                    }

                    if (launchAcl != null)
                    {
                        AddAclToRegistry(launchAcl, appKey, "LaunchPermission");
                    }

                }
            }

            // Maps the executable name, under APPID, back to the AppID GUID.
            using (RegistryKey appKey = Registry.ClassesRoot.CreateSubKey(_appIdRegistryPath + filename))
            {
                if (serviceName != null) appKey?.SetValue("", serviceName);
                appKey?.SetValue("AppID", GuidToRegistryString(appGuid));
            }

        }

        public static void UnregisterUseOfClassFactory(Guid clsGuid)
        {
            try
            {
                // DeleteSubKeyTree throws ArgumentException when the key does not exist; that case
                // is ignored.
                Registry.ClassesRoot.DeleteSubKeyTree(_classIdRegistryPath + GuidToRegistryString(clsGuid));
            }
            catch (ArgumentException) { /* ignore ("can't delete what's not there") */ }
        }

        /// <summary>
        /// Call this to remove class factory registry content, in preparation for being run as standalone
        /// </summary>
        public static void UnregisterClassFactory(Guid clsGuid, Guid appGuid, string filename)
        {
            try
            {
                // One ArgumentException covers all three deletions, so a missing earlier key skips
                // the deletions that follow it.
                UnregisterUseOfClassFactory(clsGuid);

                Registry.ClassesRoot.DeleteSubKeyTree(_appIdRegistryPath + GuidToRegistryString(appGuid));

                Registry.ClassesRoot.DeleteSubKeyTree(_appIdRegistryPath + filename);
            }
            catch (ArgumentException) { /* ignore ("can't delete what's not there") */ }
        }

            /// <summary>
        /// Convenience methods for registering and unregistering type libraries.
        /// </summary>
        /// <param name="libraryFileName">Full path to the type library file</param>
        /// <param name="stateSaver">Used to store information about the library that will be needed during unregistration.</param>
        public static void RegisterTypeLibrary(String libraryFileName, IDictionary stateSaver)
        {
            // Obtain fully qualified path of type library file; API won't do this for us.
            var filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), libraryFileName);

            // The library is registered while it loads. Its attributes are stored so that
            // unregistering later does not need the file.
            ComCallHelpers.NativeMethods.LoadTypeLibEx(filePath, ComCallHelpers.registerKindRegister, out ITypeLib typeLib);

            try
            {
                if (stateSaver != null)
                {
                    System.Runtime.InteropServices.ComTypes.TYPELIBATTR typeLibAttrs = new System.Runtime.InteropServices.ComTypes.TYPELIBATTR();
                    typeLib.GetLibAttr(out IntPtr pTypeLibAttrs);
                    try
                    {
                        typeLibAttrs = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure
                            (pTypeLibAttrs, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                        stateSaver.Add("tlbGuid", typeLibAttrs.guid);
                        stateSaver.Add("tlbLcid", typeLibAttrs.lcid);
                        stateSaver.Add("tlbMajorVer", typeLibAttrs.wMajorVerNum);
                        stateSaver.Add("tlbMinorVer", typeLibAttrs.wMinorVerNum);
                    }
                    finally
                    {
                        // ReleaseTLibAttr must follow every GetLibAttr, even when copying the
                        // attributes throws.
                        typeLib.ReleaseTLibAttr(pTypeLibAttrs);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(typeLib);
            }
        }

        /// <summary>
        /// Method will attempt to unregister a previously registered type library.
        /// </summary>
        /// <param name="savedState">State information returned by a prior call to RegisterTypeLibrary</param>
        public static void UnregisterTypeLibrary(IDictionary savedState)
        {
            // Runs only when all four entries were saved. Removing tlbGuid afterward makes a
            // second call do nothing.
            if (savedState != null && savedState.Contains("tlbGuid") && savedState.Contains("tlbLcid")
                && savedState.Contains("tlbMajorVer") && savedState.Contains("tlbMinorVer"))
            {
                Guid tlbGuid = (Guid)savedState["tlbGuid"];
                Int32 tlbLcid = (Int32)savedState["tlbLcid"];
                Int16 tlbMajorVer = (Int16)savedState["tlbMajorVer"];
                Int16 tlbMinorVer = (Int16)savedState["tlbMinorVer"];

                // The library is always unregistered as SYS_WIN32, whatever platform it was
                // registered for.
                ComCallHelpers.NativeMethods.UnRegisterTypeLib(ref tlbGuid, tlbMajorVer, tlbMinorVer, tlbLcid, System.Runtime.InteropServices.ComTypes.SYSKIND.SYS_WIN32);

                savedState.Remove("tlbGuid");
            }
        }

        private const string _appIdRegistryPath = @"APPID\";
        private const string _classIdRegistryPath = @"CLSID\";

        #endregion // Registry
    }
}
