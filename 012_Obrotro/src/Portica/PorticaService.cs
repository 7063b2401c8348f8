/*
 * Runs a Windows service built on ServiceBase. OnStart loads configuration and tracing, registers
 * message types, starts an I/O completion port and a fixed set of channel servers, then brings up
 * the session manager. StopService takes these down again, shutting the channel servers in the
 * same order they were started. Most of the class is static, read-once properties. Each looks up
 * one value under an HKLM key, falls back to its field default and caches the result in a pair of
 * volatile fields, so later calls skip registry I/O. OnStart and StopService both branch on the
 * cached auto-listen flag, so teardown matches startup. Any exception escaping OnStart ends the
 * process with exit code 1 through ProcessInitError.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Configuration.Install;
using Microsoft.Win32;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.ComServer;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Interop;

namespace Obrotro.Portica
{
    /// <summary>
    /// All real startup happens in OnStart and all teardown in StopService; the constructor only
    /// sets the ServiceBase capability flags and name. Static settings properties can be read
    /// before any instance exists, since they depend only on the registry and their static fields.
    /// </summary>
    public class PorticaService : ServiceBase
    {
        /// <summary>
        /// HKLM key read only by ConfigureTracing, together with the three value names below. The
        /// settings properties use a different key path, so changing this constant affects tracing
        /// alone.
        /// </summary>
        private const String PicaSvcRegKey = "Software\\Obrotro\\PortICA\\PicaSvc";
        private const String TraceLevel = "TraceLevel";
        private const String LogFileLevel = "LogFileLevel";
        private const String LogPath = "LogPath";

        #region External Methods
        #endregion
        #region Fields
        /// <summary>
        /// Designer container released in Dispose. No code in this class assigns it, so it stays
        /// null and Dispose's null check skips it.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// OnStart uses this factory to register StackControl for COM clients, and StopService uses
        /// it to unregister. Both calls sit behind the same check of IsAutoListenDebugModeSelected,
        /// so in auto-listen debug mode the factory is never used.
        /// </summary>
        private ComClassFactory _stackControlComFactory = new ComClassFactory();
        /// <summary>
        /// Each setting uses a pair of static volatile fields: an AlreadyCalled flag marking that
        /// the registry has been consulted, and a value whose initializer is the default returned
        /// when the registry has no usable value. The flag is set after the try/catch, so a failed
        /// read is cached as the default and not retried for the life of the process.
        /// </summary>
        private static volatile bool _bIsAutoListenDebugModeSelectedAlreadyCalled = false;
        private static volatile bool _bIsAutoListenDebugModeSelected = false;
        private static volatile bool _bIsAcrDebugModeForStandaloneSelectedAlreadyCalled = false;
        private static volatile bool _bIsAcrDebugModeForStandaloneSelected = false;
        private static volatile bool _bIsEventLogDebugModeSelectedAlreadyCalled = false;
        private static volatile bool _bIsEventLogDebugModeSelected = false;

        /// <summary>
        /// Both operational-mode settings come from the single value WCF_PORT but keep separate
        /// caches. With the value absent they report standalone true and brokered false; with it
        /// present, the reverse.
        /// </summary>
        private static volatile bool _bIsAgentOperationalModeStandaloneAlreadyCalled = false;
        private static volatile bool _bIsAgentOperationalModeStandalone = true;
        private static volatile bool _bIsAgentOperationalModeBrokeredCalled = false;
        private static volatile bool _bIsAgentOperationalModeBrokered = false;
        /// <summary>
        /// These three default to true, so only an explicit DWORD 0 in the registry turns them off;
        /// a missing value keeps them on.
        /// </summary>
        private static volatile bool _bIsDelayLogoffNotificationEnabledAlreadyCalled = false;
        private static volatile bool _bIsDelayLogoffNotificationEnabled = true;
        private static volatile bool _bLogonUISetKeyboardLayoutEnabledAlreadyCalled = false;
        private static volatile bool _bLogonUISetKeyboardLayoutEnabled = true;
        private static volatile bool _bAreSessionParametersPersistentAcrossDisconnectEnabledAlreadyCalled = false;
        private static volatile bool _bAreSessionParametersPersistentAcrossDisconnectEnabled = true;
        /// <summary>
        /// ForceEnableRemotePC and ForceDisableRemotePC are cached separately and start false, so
        /// each becomes true only through its own positive DWORD; both can report true at once if
        /// both values are positive.
        /// </summary>
        private static volatile bool _bIsForceEnableRemotePCAlreadyCalled = false;
        private static volatile bool _bIsForceEnableRemotePC = false;
        private static volatile bool _bIsForceDisableRemotePCAlreadyCalled = false;
        private static volatile bool _bIsForceDisableRemotePC = false;
        private static volatile bool _bIsForceVMHAAlreadyCalled = false;
        private static volatile bool _bIsForceVMHA = false;

        /// <summary>
        /// Screen-saver dismissal and console disconnect on CAD both default to true and are turned
        /// off only by a DWORD of 0.
        /// </summary>
        private static volatile bool _bIsDismissScreenSaverEnabledAlreadyCalled = false;
        private static volatile bool _bIsDismissScreenSaverEnabled = true;
        private static volatile bool _bIsConsoleDisconnectOnCADAlreadyCalled = false;
        private static volatile bool _bIsConsoleDisconnectOnCAD = true;
        private static volatile bool _bIsConsoleDisconnectOnCADTimeoutAlreadyCalled = false;
        /// <summary>
        /// Starts equal to the floor below, so the property returns 125 when the registry value is
        /// missing, not a DWORD, or not greater than 125.
        /// </summary>
        private static volatile uint _consoleDisconnectOnCADTimeout = 125;
        /// <summary>
        /// Floor applied by ConsoleDisconnectOnCADTimeout: a registry value of 60 yields 125, while
        /// 300 yields 300.
        /// </summary>
        private const uint _minConsoleDisconnectOnCADTimeout = 125;

        private static volatile bool _bIsCleanupSessionListenersCancelDelayAlreadyCalled = false;
        /// <summary>
        /// Stays 0 unless the registry supplies a DWORD. Unlike the CAD timeout, no floor is
        /// applied, so 0 from the registry is returned as 0.
        /// </summary>
        private static volatile uint _cleanupSessionListenersCancelDelay = 0;
        private static volatile bool _bIsKeepLockOnReconnectEnabledAlreadyCalled = false;
        /// <summary>
        /// Keep-lock defaults to false and is turned on by a positive DWORD. Early loading of the
        /// client-side extension DLL defaults to true.
        /// </summary>
        private static volatile bool _bIsKeepLockOnReconnectEnabled = false;
        private static volatile bool _bIsEarlyLoadOfGpCseClientDllEnabledAlreadyCalled = false;
        private static volatile bool _bIsEarlyLoadOfGpCseClientDllEnabled = true;
        #endregion
        #region Properties
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of PorticaService.
        /// </summary>
        public PorticaService()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // ServiceBase rejects changes to the capability flags once the service has started, so
            // InitializeComponent sets them here in the constructor. Without CanHandlePowerEvent,
            // CanHandleSessionChangeEvent and CanShutdown, the matching overrides below would
            // never be called.
            InitializeComponent();
            ft.Exit();
        }

       /// <summary>
       /// Reads AutoListenDebugModeSelected from the Portica key once. Only a DWORD greater than
       /// zero turns it on. A missing key or value, a string, zero, or a DWORD above 0x7FFFFFFF
       /// (which GetValue boxes as a negative Int32) all leave it false. OnStart uses it to choose
       /// between COM registration of StackControl and auto-listen startup, and StopService reads
       /// the same cached value.
       /// </summary>
       public static bool IsAutoListenDebugModeSelected
        {
            get
            {
                // Tracing starts before the cache check, so cached calls also call Enter, log the
                // value and call Exit, at the cost of one reflection lookup per call.
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsAutoListenDebugModeSelectedAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "IsAutoListenDebugModeSelected is {0}", _bIsAutoListenDebugModeSelected ? "true" : "false");
                    ft.Exit();
                    return _bIsAutoListenDebugModeSelected; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("AutoListenDebugModeSelected");
                            if (value != null)
                            {
                                // The value kind is checked before the cast because a non-DWORD
                                // value, such as a string, would make the Int32 unboxing throw
                                // InvalidCastException. The catch below would only log that, and
                                // the default would be cached.
                                if ((rk.GetValueKind("AutoListenDebugModeSelected") == RegistryValueKind.DWord) && ((Int32)value > 0))
                                {
                                    _bIsAutoListenDebugModeSelected = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsAutoListenDebugModeSelectedAlreadyCalled = true;
                ft.Log(FunctionTraceLevel.Verbose, "IsAutoListenDebugModeSelected is {0}", _bIsAutoListenDebugModeSelected ? "true" : "false");

                ft.Exit();
                return _bIsAutoListenDebugModeSelected;
            }
        }
        #endregion

        #region AcrDebugModeForStandaloneSelected
        /// <summary>
        /// Same read-once pattern for AcrDebugModeForStandaloneSelected. The field starts false, so
        /// the zero branch only restates the default, and a negative DWORD matches neither branch
        /// and also leaves false. This getter does not consult IsAgentOperationalModeStandalone.
        /// </summary>
        public static bool IsAcrDebugModeForStandaloneSelected
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_bIsAcrDebugModeForStandaloneSelectedAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "IsAcrDebugModeForStandaloneSelected is {0}", _bIsAcrDebugModeForStandaloneSelected ? "true" : "false");
                    ft.Exit();
                    return _bIsAcrDebugModeForStandaloneSelected;
                }

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("AcrDebugModeForStandaloneSelected");
                            if (value != null)
                            {
                                if (rk.GetValueKind("AcrDebugModeForStandaloneSelected") == RegistryValueKind.DWord)
                                {
                                    // GetValue boxes a registry DWORD as Int32, so values above
                                    // 0x7FFFFFFF appear negative here and fall through both
                                    // branches.
                                    int regValue = (Int32)value;
                                    if (regValue > 0)
                                    {
                                        _bIsAcrDebugModeForStandaloneSelected = true;
                                    }
                                    else if (regValue == 0)
                                    {
                                        _bIsAcrDebugModeForStandaloneSelected = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }

                _bIsAcrDebugModeForStandaloneSelectedAlreadyCalled = true;
                ft.Log(FunctionTraceLevel.Verbose, "IsAcrDebugModeForStandaloneSelected is {0}", _bIsAcrDebugModeForStandaloneSelected ? "true" : "false");

                ft.Exit();
                return _bIsAcrDebugModeForStandaloneSelected;
            }
        }
        #endregion

        #region EventLogDebugModeSelected
        /// <summary>
        /// Private switch consulted by both EventLogDebugString overloads. Unlike the public
        /// getters, it creates no FunctionTrace and ignores any exception without logging, so it
        /// works before ConfigureTracing has run. A failed read caches false.
        /// </summary>
        private static bool IsEventLogDebugModeSelected
        {
            get
            {
                // This is read-once method.
                if (_bIsEventLogDebugModeSelectedAlreadyCalled)
                {
                    return _bIsEventLogDebugModeSelected; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("EventLogDebugModeSelected");
                            if (value != null)
                            {
                                if ((rk.GetValueKind("EventLogDebugModeSelected") == RegistryValueKind.DWord) && ((Int32)value > 0))
                                {
                                    _bIsEventLogDebugModeSelected = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Trace can't help here because we are calling this method in places
                    // where TraceServer is not ready.
                }
                _bIsEventLogDebugModeSelectedAlreadyCalled = true;
                return _bIsEventLogDebugModeSelected;
            }
        }

        /// <summary>
        /// Writes text as a debug event only when EventLogDebugModeSelected is a positive DWORD;
        /// otherwise the call does nothing. The first call pays for the single registry read.
        /// </summary>
        public static void EventLogDebugString(String text)
        {
            if (IsEventLogDebugModeSelected)
            {
                Obrotro.Portica.EventLog.ObrotroProvider.EventWriteEventDebugInfo(text);
            }
        }

        /// <summary>
        /// Writes exc.ToString(), which includes the exception type, message and stack trace.
        /// ToString is called directly, so exc must not be null while the mode is on; with the mode
        /// off it is never touched.
        /// </summary>
        public static void EventLogDebugString(Exception exc)
        {
            if (IsEventLogDebugModeSelected)
            {
                Obrotro.Portica.EventLog.ObrotroProvider.EventWriteEventDebugInfo(exc.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Standalone mode is inferred from the absence of WCF_PORT under the InstallData key; any
        /// value there, of any type or content, makes it false. The key is opened in the process's
        /// default registry view, unlike DeleteTelemetryHive, which forces the 64-bit view. A
        /// registry exception is logged and the default true is cached.
        /// </summary>
        public static bool IsAgentOperationalModeStandalone
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_bIsAgentOperationalModeStandaloneAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "IsAgentOperationalModeStandalone is {0}", _bIsAgentOperationalModeStandalone ? "true" : "false");
                    ft.Exit();
                    return _bIsAgentOperationalModeStandalone;
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\InstallData"))
                    {
                        if (rk != null)
                        {
                            // Only the presence of WCF_PORT matters here; its kind and contents
                            // are never examined.
                            Object value = rk.GetValue("WCF_PORT");
                            if (value != null)
                            {
                                _bIsAgentOperationalModeStandalone = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsAgentOperationalModeStandaloneAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "IsAgentOperationalModeStandalone is {0}", _bIsAgentOperationalModeStandalone ? "true" : "false");
                ft.Exit();
                return _bIsAgentOperationalModeStandalone;
            }
        }

        /// <summary>
        /// Mirror of IsAgentOperationalModeStandalone: same key and value, opposite sense, default
        /// false. Its cache flag is _bIsAgentOperationalModeBrokeredCalled, without the
        /// AlreadyCalled suffix the other flags use. Each property freezes its answer at its own
        /// first read, so the two agree only if WCF_PORT is unchanged between those reads.
        /// </summary>
        public static bool IsAgentOperationalModeBrokered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_bIsAgentOperationalModeBrokeredCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "IsAgentOperationalModeBrokered is {0}", _bIsAgentOperationalModeBrokered ? "true" : "false");
                    ft.Exit();
                    return _bIsAgentOperationalModeBrokered;
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\InstallData"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("WCF_PORT");
                            if (value != null)
                            {
                                _bIsAgentOperationalModeBrokered = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsAgentOperationalModeBrokeredCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "IsAgentOperationalModeBrokered is {0}", _bIsAgentOperationalModeBrokered ? "true" : "false");
                ft.Exit();
                return _bIsAgentOperationalModeBrokered;
            }
        }

        /// <summary>
        /// Default true. A DWORD 0 disables it, a positive DWORD keeps it on, and any other kind or
        /// a negative DWORD leaves the default. The cache check comes before FunctionTrace.Enter,
        /// so cached calls do no tracing, unlike the auto-listen getter.
        /// </summary>
        public static bool IsDelayLogoffNotificationEnabled
        {
            get
            {
                // This is read-once method.
                if (_bIsDelayLogoffNotificationEnabledAlreadyCalled)
                {
                    return _bIsDelayLogoffNotificationEnabled; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("DelayLogoffNotificationEnabled");
                            if (value != null)
                            {
                                if (rk.GetValueKind("DelayLogoffNotificationEnabled") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bIsDelayLogoffNotificationEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bIsDelayLogoffNotificationEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsDelayLogoffNotificationEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "IsDelayLogoffNotificationEnabled is {0}", _bIsDelayLogoffNotificationEnabled ? "true" : "false");
                ft.Exit();
                return _bIsDelayLogoffNotificationEnabled;
            }
        }

        /// <summary>
        /// Same tri-state rule, default true. A DWORD 5 gives true and a DWORD 0 gives false. A
        /// string "0" gives true, because non-DWORD kinds are ignored and the default stands.
        /// </summary>
        public static bool LogonUISetKeyboardLayoutEnabled
        {
            get
            {
                // This is read-once method.
                if (_bLogonUISetKeyboardLayoutEnabledAlreadyCalled)
                {
                    return _bLogonUISetKeyboardLayoutEnabled; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("LogonUISetKeyboardLayoutEnabled");
                            if (value != null)
                            {
                                if (rk.GetValueKind("LogonUISetKeyboardLayoutEnabled") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bLogonUISetKeyboardLayoutEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bLogonUISetKeyboardLayoutEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bLogonUISetKeyboardLayoutEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "LogonUISetKeyboardLayoutEnabled is {0}", _bLogonUISetKeyboardLayoutEnabled ? "true" : "false");
                ft.Exit();
                return _bLogonUISetKeyboardLayoutEnabled;
            }
        }

        /// <summary>
        /// The property name drops the Is/Enabled wording used by its fields and log line, so
        /// search by the registry value name SessionParametersPersistentAcrossDisconnect. Default
        /// true, with the tri-state DWORD rule used above.
        /// </summary>
        public static bool SessionParametersPersistentAcrossDisconnect
        {
            get
            {
                // This is read-once method.
                if (_bAreSessionParametersPersistentAcrossDisconnectEnabledAlreadyCalled)
                {
                    return _bAreSessionParametersPersistentAcrossDisconnectEnabled; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("SessionParametersPersistentAcrossDisconnect");
                            if (value != null)
                            {
                                if (rk.GetValueKind("SessionParametersPersistentAcrossDisconnect") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bAreSessionParametersPersistentAcrossDisconnectEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bAreSessionParametersPersistentAcrossDisconnectEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bAreSessionParametersPersistentAcrossDisconnectEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "SessionParametersPersistentAcrossDisconnectEnabled is {0}", _bAreSessionParametersPersistentAcrossDisconnectEnabled ? "true" : "false");
                ft.Exit();
                return _bAreSessionParametersPersistentAcrossDisconnectEnabled;
            }
        }

        #region IsForceEnableRemotePC
        /// <summary>
        /// Enable-only switch: it starts false and can only be set true, by a positive DWORD; zero,
        /// negative or non-DWORD values leave it false. Tracing starts after the cache check, so
        /// only the first call logs the result.
        /// </summary>
        public static bool IsForceEnableRemotePC
        {
            get
            {
                // This is read-once method.
                if (_bIsForceEnableRemotePCAlreadyCalled)
                {
                    return _bIsForceEnableRemotePC; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("ForceEnableRemotePC");
                            if (value != null)
                            {
                                if ((rk.GetValueKind("ForceEnableRemotePC") == RegistryValueKind.DWord) && ((Int32)value > 0))
                                {
                                    _bIsForceEnableRemotePC = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsForceEnableRemotePCAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "ForceEnableRemotePC is {0}", _bIsForceEnableRemotePC ? "true" : "false");
                ft.Exit();
                return _bIsForceEnableRemotePC;
            }
        }
        #endregion

        #region IsForceDisableRemotePC
        /// <summary>
        /// Same enable-only rule for ForceDisableRemotePC, with its own cache. It can report true
        /// at the same time as IsForceEnableRemotePC if both registry values are positive.
        /// </summary>
        public static bool IsForceDisableRemotePC
        {
            get
            {
                // This is read-once method.
                if (_bIsForceDisableRemotePCAlreadyCalled)
                {
                    return _bIsForceDisableRemotePC; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("ForceDisableRemotePC");
                            if (value != null)
                            {
                                if ((rk.GetValueKind("ForceDisableRemotePC") == RegistryValueKind.DWord) && ((Int32)value > 0))
                                {
                                    _bIsForceDisableRemotePC = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsForceDisableRemotePCAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "ForceDisableRemotePC is {0}", _bIsForceDisableRemotePC ? "true" : "false");
                ft.Exit();
                return _bIsForceDisableRemotePC;
            }
        }
        #endregion

        #region IsForceVMHA
        /// <summary>
        /// Same enable-only rule for ForceVMHA: false unless a positive DWORD is present at the
        /// first call, after which the answer is fixed for the process.
        /// </summary>
        public static bool IsForceVMHA
        {
            get
            {
                // This is read-once method.
                if (_bIsForceVMHAAlreadyCalled)
                {
                    return _bIsForceVMHA; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("ForceVMHA");
                            if (value != null)
                            {
                                if ((rk.GetValueKind("ForceVMHA") == RegistryValueKind.DWord) && ((Int32)value > 0))
                                {
                                    _bIsForceVMHA = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsForceVMHAAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "ForceVMHA is {0}", _bIsForceVMHA ? "true" : "false");
                ft.Exit();
                return _bIsForceVMHA;
            }
        }
        #endregion

        #region IsDismissScreenSaverEnabled
        /// <summary>
        /// Default true, with the tri-state DWORD rule. Unlike its neighbours, it swallows a
        /// registry exception without FunctionTrace.Except, so a failure shows up only as the
        /// default true in the verbose log line.
        /// </summary>
        public static bool IsDismissScreenSaverEnabled
        {
            get
            {
                // This is read-once method.
                if (_bIsDismissScreenSaverEnabledAlreadyCalled)
                {
                    return _bIsDismissScreenSaverEnabled; // Return value read during previous call. Save on registry I/O.
                }

                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("DismissScreenSaverEnabled");
                            if (value != null)
                            {
                                if (rk.GetValueKind("DismissScreenSaverEnabled") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bIsDismissScreenSaverEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bIsDismissScreenSaverEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                _bIsDismissScreenSaverEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "IsDismissScreenSaverEnabled is {0}", _bIsDismissScreenSaverEnabled ? "true" : "false");
                ft.Exit();
                return _bIsDismissScreenSaverEnabled;
            }
        }
        #endregion

        #region IsConsoleDisconnectOnCAD
        /// It is used to toggle the feature of LB remoting on
        /// secure desktop. If the feature is enabled, a disconnect event will be generated on CAD.
        public static bool IsConsoleDisconnectOnCAD
        {
            get
            {
                // Tracing starts before the cache check. Unlike the other tri-state settings, only
                // exactly 1 enables and 0 disables, so a DWORD of 2 or -1 matches neither and
                // keeps the default true.
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsConsoleDisconnectOnCADAlreadyCalled)
                {
                    return _bIsConsoleDisconnectOnCAD; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("ConsoleDisconnectOnCAD");
                            if (value != null)
                            {
                                if (rk.GetValueKind("ConsoleDisconnectOnCAD") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    // The exact match on 1 matters: writing 2 to enable it has no
                                    // effect, only because the default is already true.
                                    if (regVal == 1)
                                    {
                                        _bIsConsoleDisconnectOnCAD = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bIsConsoleDisconnectOnCAD = false;
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsConsoleDisconnectOnCADAlreadyCalled = true;
                ft.Log(FunctionTraceLevel.Verbose, "IsConsoleDisconnectOnCAD is {0}", _bIsConsoleDisconnectOnCAD);
                ft.Exit();
                return _bIsConsoleDisconnectOnCAD;
            }
        }
        #endregion

        #region ConsoleDisconnectOnCADTimeout
        /// <summary>
        /// Returns the CAD timeout, never below _minConsoleDisconnectOnCADTimeout. The floor
        /// applies only to registry values, but the field initializer already equals the floor, so
        /// every value returned is at least 125.
        /// </summary>
        public static uint ConsoleDisconnectOnCADTimeout
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsConsoleDisconnectOnCADTimeoutAlreadyCalled)
                {
                    return _consoleDisconnectOnCADTimeout; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("ConsoleDisconnectOnCADTimeout");
                            if (value != null)
                            {
                                if (rk.GetValueKind("ConsoleDisconnectOnCADTimeout") == RegistryValueKind.DWord)
                                {
                                    // The double cast restores the unsigned DWORD. GetValue boxes
                                    // 0xFFFFFFFF as Int32 -1, and the default unchecked conversion
                                    // gives 4294967295, which passes the floor and is returned
                                    // unchanged. A value of 100 gives 125, and 200 gives 200.
                                    UInt32 timeoutInSec = (UInt32)((Int32)value);
                                    _consoleDisconnectOnCADTimeout =
                                        (timeoutInSec > _minConsoleDisconnectOnCADTimeout) ?
                                        timeoutInSec : _minConsoleDisconnectOnCADTimeout;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsConsoleDisconnectOnCADTimeoutAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "ConsoleDisconnectOnCADTimeout: {0}", _consoleDisconnectOnCADTimeout);
                ft.Exit();
                return _consoleDisconnectOnCADTimeout;
            }
        }
        #endregion

        #region CleanupSessionListenersCancelDelay
        /// <summary>
        /// Accepts any DWORD, including 0, with the same unsigned conversion as the CAD timeout. A
        /// non-DWORD or missing value keeps 0, and that result is cached like the others.
        /// </summary>
        public static uint CleanupSessionListenersCancelDelay
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsCleanupSessionListenersCancelDelayAlreadyCalled)
                {
                    return _cleanupSessionListenersCancelDelay; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("CleanupSessionListenersCancelDelay");
                            if (value != null)
                            {
                                if (rk.GetValueKind("CleanupSessionListenersCancelDelay") == RegistryValueKind.DWord)
                                {
                                    _cleanupSessionListenersCancelDelay = (uint)((Int32)value);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsCleanupSessionListenersCancelDelayAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "CleanupSessionListenersCancelDelay: {0}", _cleanupSessionListenersCancelDelay);
                ft.Exit();
                return _cleanupSessionListenersCancelDelay;
            }
        }
        #endregion

        #region KeepLockOnReconnect
        /// <summary>
        /// Default false; a positive DWORD gives true, zero gives false, and other kinds keep the
        /// default. Like the auto-listen getter, it traces on cached calls too.
        /// </summary>
        public static bool IsKeepLockOnReconnectEnabled
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsKeepLockOnReconnectEnabledAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "IsKeepLockOnReconnectEnabled is {0}", _bIsKeepLockOnReconnectEnabled ? "true" : "false");
                    ft.Exit();
                    return _bIsKeepLockOnReconnectEnabled; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("KeepLockOnReconnect");
                            if (value != null)
                            {
                                if (rk.GetValueKind("KeepLockOnReconnect") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bIsKeepLockOnReconnectEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bIsKeepLockOnReconnectEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsKeepLockOnReconnectEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "IsKeepLockOnReconnectEnabled is {0}", _bIsKeepLockOnReconnectEnabled ? "true" : "false");
                ft.Exit();
                return _bIsKeepLockOnReconnectEnabled;
            }
        }
        #endregion

        #region PicaSvcMinimumIocpWorkerThreads
        /// <summary>
        /// On machines with high core count and consequently with high threadpool max thread count,
        /// if we call QueueUserWorkItem() with large number of requests, that blocks execution of some worker threads
        /// queued to IOCP, usually the threads that service WTSSendMessage requests, hence delay the sending of ICA messages to
        /// the clients. This setting enables us to dynamically control the number of threads handling IO completions.
        /// </summary>
        public static int MinimumIocpWorkerThreads
        {
            get
            {
                // Not cached: every read opens the registry again. OnStart reads it once when
                // starting the IOCompletionPort, so a change there takes effect at the next
                // service start.
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                int RetVal = 4; // default.

                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("PicaSvcMinimumIocpWorkerThreads");
                            if (value != null)
                            {
                                if (rk.GetValueKind("PicaSvcMinimumIocpWorkerThreads") == RegistryValueKind.DWord)
                                {
                                    int val = (Int32)value;

                                    // Only values above the default raise it: 2 or 4 yields 4, and
                                    // 16 yields 16. A negative Int32, such as a DWORD above
                                    // 0x7FFFFFFF, also yields 4.
                                    if (val > 4)
                                    {
                                        RetVal = val;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }

                ft.Log(FunctionTraceLevel.Verbose, "Minimum number of IOCP worker threads: {0}", RetVal);
                ft.Exit();
                return RetVal;
            }
        }
        #endregion

        #region EarlyLoadOfGpCseClientDllEnabled
        /// <summary>
        /// Default true, with the tri-state DWORD rule. ForceEarlyLoadOfGpCseClientDll reads it
        /// only after its OS version check passes, so on other versions that method never looks at
        /// this registry value.
        /// </summary>
        public static bool IsEarlyLoadOfGpCseClientDllEnabled
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is read-once method.
                if (_bIsEarlyLoadOfGpCseClientDllEnabledAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Verbose, "EarlyLoadOfGpCseClientDllEnabled is {0}", _bIsEarlyLoadOfGpCseClientDllEnabled ? "true" : "false");
                    ft.Exit();
                    return _bIsEarlyLoadOfGpCseClientDllEnabled; // Return value read during previous call. Save on registry I/O.
                }
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (rk != null)
                        {
                            Object value = rk.GetValue("EarlyLoadOfGpCseClientDllEnabled");
                            if (value != null)
                            {
                                if (rk.GetValueKind("EarlyLoadOfGpCseClientDllEnabled") == RegistryValueKind.DWord)
                                {
                                    int regVal = (Int32)value;

                                    if (regVal > 0)
                                    {
                                        _bIsEarlyLoadOfGpCseClientDllEnabled = true;
                                    }
                                    else if (regVal == 0)
                                    {
                                        _bIsEarlyLoadOfGpCseClientDllEnabled = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ft.Except(e);
                }
                _bIsEarlyLoadOfGpCseClientDllEnabledAlreadyCalled = true;

                ft.Log(FunctionTraceLevel.Verbose, "EarlyLoadOfGpCseClientDllEnabled is {0}", _bIsEarlyLoadOfGpCseClientDllEnabled ? "true" : "false");
                ft.Exit();
                return _bIsEarlyLoadOfGpCseClientDllEnabled;
            }
        }
        #endregion
        #region Functions

        /// <summary>
        /// Removes the Telemetry and OptionalTelemetry subtrees under
        /// HKLM\Software\Obrotro\Ica\Session using the 64-bit registry view, so a 32-bit process
        /// still reaches the 64-bit hive. Because throwOnMissingSubKey is false, an absent subtree
        /// is not an error, and the log line is written even when nothing was deleted.
        /// </summary>
        private static void DeleteTelemetryHive()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            string PolicyKeyPath = @"Software\Obrotro\Ica\Session";
            try
            {
                // The using statements dispose both keys even if a delete throws. The subkey is
                // opened writable because deleting child trees needs write access on the parent.
                using (RegistryKey iaBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey iaSession = iaBase.OpenSubKey(PolicyKeyPath, true))
                {
                    if (iaSession != null)
                    {
                        // If deleting Telemetry throws, for example for lack of access, the catch
                        // logs it and OptionalTelemetry is not attempted.
                        iaSession.DeleteSubKeyTree("Telemetry", false);
                        ft.Log(FunctionTraceLevel.Normal, "Telemetry hive deleted successfully");

                        iaSession.DeleteSubKeyTree("OptionalTelemetry", false);
                        ft.Log(FunctionTraceLevel.Normal, "OptionalTelemetry hive deleted successfully");
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Normal, @"RegKey not found");
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            finally
            {
                ft.Exit();
            }
        }
        /// <summary>
        /// This method puts PorticaService to running state.  It also starts the SSOn communication channel and the Session manager.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(String[] args)
        {
            // Order matters. ConfigurationManager must initialize before ConfigureTracing, which
            // reads its on-disk trace levels, and every later step runs with tracing configured.
            // Any exception, including the two explicit PorticaException throws, reaches the catch
            // at the end and terminates the process.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                // The started event is written before any initialization, so it appears even if
                // startup fails; a failure is then followed by ProcessInitError's failed-to-start
                // event.
                Obrotro.Portica.EventLog.ObrotroProvider.EventWriteEventServiceStarted(@"");
                // RequestAdditionalTime asks the service control manager to extend the
                // start-pending wait by the given milliseconds. These calls are spread through
                // OnStart ahead of the heavier steps.
                RequestAdditionalTime(2000);

                if (!Singleton<ConfigurationManager>.Instance.Initialize())
                {
                    ft.Exit();
                    // The throw is caught by this method's own catch, which hands the message to
                    // ProcessInitError; nothing later in OnStart runs without configuration.
                    throw new PorticaException("ConfigurationManager.Initalize() failure");
                }
                RequestAdditionalTime(1000);

                ConfigureTracing();
                ft.Log(FunctionTraceLevel.Normal, "Trace options configured.");

                // RegistryPath is a static setting on the same class, so it is assigned before the
                // argument-less WaitForDebuggerAttached call that follows.
                Obrotro.Utils.Portica.DebugSupport.RegistryPath = @"SOFTWARE\Obrotro\PortICA";
                Obrotro.Utils.Portica.DebugSupport.WaitForDebuggerAttached();

                // Runs before any channel or session work. Its own try/catch means a missing or
                // unloadable DLL is only logged and startup continues.
                ForceEarlyLoadOfGpCseClientDll();

                // Create HotCache Manager Singleton for maintaining HotCache Property variables
                HotCache c = Singleton<HotCache>.Instance;
                // The line above touches HotCache.Instance to create the singleton now; the local
                // c is not used again, and StopService later disposes and releases it.
                ft.Log(FunctionTraceLevel.Normal, "HotCache created");

                // In auto-listen debug mode the COM registration is skipped. A registration
                // failure is only logged and startup continues, unlike configuration or
                // SessionManager failures, which abort the process.
                if (!IsAutoListenDebugModeSelected)
                {
                    RequestAdditionalTime(2000);

                    try
                    {
                        _stackControlComFactory.RegisterTypeForComClients(typeof(StackControl));
                    }
                    catch (Exception e)
                    {
                        ft.Except(e);
                    }
                }

                // Each call maps a numeric message type to an instance of its message class, which
                // fixes how that type is handled. A new message type needs a line here, and a
                // matching UnregisterMessageType in StopService for it to be dropped on stop.
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_LOCK_WORKSTATION_RSP, new MsgLockWorkstationRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_APP_PROTECTION_INFO, new MsgAppProtectionData());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_APP_PROTECTION_DISCONNECT, new MsgAppProtectionDisconnectSession());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_SESSION_CHANGE_NOTIFICATION_REQ, new MsgSessionChangeNotificationReq());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_USER_TOKEN_HANDLE_RSP, new MsgUserTokenHandleRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_NOTIFY_PRINTER_SERVICE_RESPONSE, new MsgNotifyPrinterServiceRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DISPLAY_HSCARD_PIN_DIALOG_RESPONSE, new MsgDisplayModalDialogRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_NOTIFY_SESSION_DISCONNECT_RESPONSE, new MsgNotifySessionDisconnectRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_INITIATE_SYSTEM_SHUTDOWN_RSP, new MsgInitiateSystemShutdownRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_WTS_DISCONNECT_SESSION_RSP, new MsgWtsDisconnectSessionRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_GET_LAST_INPUT_INFO_RSP, new MsgGetLastInputInfoRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_NONCE_RESPONSE, new MsgSSOnAADNonceAsyncRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_VC_SEND_RCG_CREDENTIALS_REQ, new MsgSSOnRcgCredentials());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ, new MsgWinlogonNotificationReq());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_RPCA_TAKEOVER_CONTROL_RSP, new MsgRpcaTakeoverControlRsp());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_VC_SEND_EUEM_DATA_REQ, new MsgEuemData());

                // VDA
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_XD_VC_BROKERED_REMOTE_SESSION_REQ, new MsgBrokeredRemoteSessionTicket());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_LAUNCH_ON_FU_CHOICE_REQ, new MsgFusChoiceDialogNotificationReq());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_APP_LAUNCH_INFO_REQ, new MsgAppLaunchInfoReq());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_NOTIFY_APP_EVENT_REQ, new MsgNotifyAppEvent());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_ENUM_RS_APPS_REQ, new MsgEnumRSAppsReq());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_GET_CM_DATA_REQ, new MsgGetClientModuleDataReq());

                // Config/Policy Setting
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_CONFIG_REQ, new MsgConfigGetReq<ValueSizeReq>());
                // The config and policy requests share one generic message class, with the type
                // argument selecting the request kind, so each PICA_MSG_POLICY_GET_* id maps to
                // its own closed generic type.
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_VALUETYPE_REQ, new MsgConfigGetReq<ValueTypeReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_BOOL_REQ, new MsgConfigGetReq<BoolValueReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_NUMBER_REQ, new MsgConfigGetReq<NumberValueReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_STRING_REQ, new MsgConfigGetReq<StringValueReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_MULTISTRING_REQ, new MsgConfigGetReq<MultiStringValueReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_CHILDNAMES_REQ, new MsgConfigGetReq<ChildNamesReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_BINARY_REQ, new MsgConfigGetReq<BinaryValueReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_STATE_REQ, new MsgConfigGetReq<PolicyStateReq>());
                Message.RegisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_DYNAMIC_REQ, new MsgConfigGetReq<DynamicNumber64ValueReq>());

                // The completion port starts before any channel accepts connections, with its
                // minimum worker thread count from the registry (4 unless a larger DWORD is set).
                // StopService stops it only after every channel and SendReceiveManager are
                // stopped.
                Singleton<IOCompletionPort>.Instance.Start(MinimumIocpWorkerThreads);

                // Each channel server singleton is created on first access and starts accepting
                // here. StopService stops and releases the same fifteen singletons in this same
                // order, so a new channel needs an entry in both places.
                Singleton<CommunicationChannelSSOnCpServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelSSOnSCardCpServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelSSOnAADCpServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelRcgSvcServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelAppProtectionSvcServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelSSOnCpFilterServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelKbLayoutCPFilterServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelSessionAgentServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelWinlogonHookServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelUserAgentServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelConfigServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelEuemRelayServer>.Instance.StartAcceptingConnections();
                Singleton<CommunicationChannelDvcControllerServer>.Instance.StartAcceptingConnections();

                // A last time extension before SessionManager initialization and the steps that
                // follow it.
                RequestAdditionalTime(2000);

                // A false return throws with a localized message, which ProcessInitError turns
                // into a failed-to-start event and exit code 1.
                if (Singleton<SessionManager>.Instance.Initialize())
                {
                    ft.Log(FunctionTraceLevel.Normal, "SessionManager initialized");
                }
                else
                {
                    throw new PorticaException(LocalizableStrings.SessionMgrInitFailed);
                }

                // Init win fsm for already logged sessions
                Singleton<SessionManager>.Instance.InitializeWinFsmForLoggedOnExistingSessions();

                // Same cached flag as the COM branch above, so exactly one of COM registration and
                // auto-listen startup runs. Here listeners start only after SessionManager and the
                // existing sessions have been initialized.
                if (IsAutoListenDebugModeSelected)
                {
                    Singleton<StackManager>.Instance.EnableAutoListen();
                    Singleton<StackManager>.Instance.StartListeners(true);
                }

                // Clean Up telemetry hive from HKLM Ica\Session
                DeleteTelemetryHive();

                // The telemetry cleanup just above catches its own errors, so it cannot abort
                // startup. The ready event is set last, after the channels, SessionManager and
                // this host are started.
                Singleton<CtxFufHost>.Instance.StartCtxFufHost();
                Singleton<SessionManager>.Instance.SetPorticaReadyEvent();
                ft.Exit();
            }
            catch (Exception e)
            {
                // Only the exception message is passed on; the full exception goes to
                // FunctionTrace through Except. ProcessInitError does not return, because it calls
                // Environment.Exit.
                ft.Except(e);
                ProcessInitError(e.Message, null);
            }
        }

        /// <summary>
        /// This method logs failure of PorticaService during initialisation
        /// </summary>
        /// <param name="reason">Reason for failure</param>
        /// <param name="extendedReason">Extended reason for failure</param>
        private static void ProcessInitError(string reason, string extendedReason)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            string message;
            // For example, reason "X" with a null extendedReason gives "X", and with "Y" it gives
            // "X Y". The one caller here, OnStart, passes null.
            if (string.IsNullOrEmpty(extendedReason))
            {
                message = reason;
            }
            else
            {
                message = string.Format("{0} {1}", reason, extendedReason);
            }

            ft.Log("{0} {1}", LocalizableStrings.ServiceFailedToStart, message);
            Obrotro.Portica.EventLog.ObrotroProvider.EventWriteErrorServiceFailedToStart(message);

            // Environment.Exit ends the whole process with code 1 from inside OnStart, so control
            // never returns to ServiceBase after a startup failure.
            Environment.Exit(1);
        }

        /// <summary>
        /// This method stops the PorticaService
        /// </summary>
        protected override void OnStop()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // StopService rethrows any exception, and in that case the stopped event below is not
            // written.
            StopService();
            Obrotro.Portica.EventLog.ObrotroProvider.EventWriteEventServiceStopped(@"");

            ft.Exit();
        }

        protected override void OnShutdown()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Runs the base handler first, then the same teardown as OnStop. Unlike OnStop, it
            // writes no stopped event.
            base.OnShutdown();
            StopService();

            ft.Exit();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Forwards every session change to SessionManager after the base handler. A failure is
            // logged and rethrown to ServiceBase, and ft.Exit is reached only on success.
            try
            {
                base.OnSessionChange(changeDescription);
                Singleton<SessionManager>.Instance.OnSessionChange(changeDescription);
            }
            catch (Exception e)
            {
                ft.Except(e);
                throw;
            }

            ft.Exit();
        }

        /// <summary>
        /// This method handles power events that the operating system sends to a service.
        /// </summary>
        /// <param name="powerStatus">A PowerBroadcastStatus value representing the power event that has occurred. </param>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Exceptions from SessionManager are logged and swallowed so the base result is still
            // returned to the service control manager.
            try
            {
                ft.Log(FunctionTraceLevel.Normal, "PowerStatus: {0}", powerStatus);

                // Only suspend and the three resume statuses lead to action. Any other status,
                // such as a battery or power-status change, is only logged before the base call.
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:

                        //handle disconnected sessions for suspend
                        Singleton<SessionManager>.Instance.NotifyAllPowerSuspend();

                        break;
                    case PowerBroadcastStatus.ResumeAutomatic:
                    case PowerBroadcastStatus.ResumeCritical:
                    case PowerBroadcastStatus.ResumeSuspend:

                        //handle disconnected sessions for resume
                        Singleton<SessionManager>.Instance.NotifyAllPowerResume();

                        break;
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }

            ft.Exit();
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// This method handles aggregated routines for stopping Portica Service and cleaning up
        /// </summary>
        private void StopService()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                // Save pica xte configuration to xml file.
                XteConfigMgr xcm = new XteConfigMgr();
                // Configuration is written to file before SessionManager or any channel is shut
                // down.
                xcm.PushConfigToFile();

                // SessionManager is shut down first, but its singleton is released only near the
                // end, after the channels, the completion port and the message types are gone.
                Singleton<SessionManager>.Instance.Shutdown();

                // Mirrors OnStart: in auto-listen debug mode no COM type was registered, so
                // neither the broker notification nor the unregistration runs. An unregistration
                // failure is logged and shutdown continues.
                if (!IsAutoListenDebugModeSelected)
                {
                    Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyServiceShutdown();

                    try
                    {
                        _stackControlComFactory.UnregisterTypeForComClients();
                    }
                    catch (Exception e)
                    {
                        ft.Except(e);
                    }
                }

                //Shutting down all communication channels
                Singleton<CommunicationChannelSSOnCpServer>.Instance.Stop();
                // Each channel is stopped before its singleton is released, and channels go down
                // in the order OnStart started them.
                Singleton<CommunicationChannelSSOnCpServer>.Release();
                Singleton<CommunicationChannelSSOnSCardCpServer>.Instance.Stop();
                Singleton<CommunicationChannelSSOnSCardCpServer>.Release();
                Singleton<CommunicationChannelSSOnAADCpServer>.Instance.Stop();
                Singleton<CommunicationChannelSSOnAADCpServer>.Release();
                Singleton<CommunicationChannelRcgSvcServer>.Instance.Stop();
                Singleton<CommunicationChannelRcgSvcServer>.Release();
                Singleton<CommunicationChannelAppProtectionSvcServer>.Instance.Stop();
                Singleton<CommunicationChannelAppProtectionSvcServer>.Release();
                Singleton<CommunicationChannelSSOnCpFilterServer>.Instance.Stop();
                Singleton<CommunicationChannelSSOnCpFilterServer>.Release();
                Singleton<CommunicationChannelKbLayoutCPFilterServer>.Instance.Stop();
                Singleton<CommunicationChannelKbLayoutCPFilterServer>.Release();
                Singleton<CommunicationChannelSessionAgentServer>.Instance.Stop();
                Singleton<CommunicationChannelSessionAgentServer>.Release();
                Singleton<CommunicationChannelWinlogonHookServer>.Instance.Stop();
                Singleton<CommunicationChannelWinlogonHookServer>.Release();
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.Stop();
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Release();
                Singleton<CommunicationChannelUserAgentServer>.Instance.Stop();
                Singleton<CommunicationChannelUserAgentServer>.Release();
                Singleton<CommunicationChannelConfigServer>.Instance.Stop();
                Singleton<CommunicationChannelConfigServer>.Release();
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.Stop();
                Singleton<CommunicationChannelIcaIfaceServer>.Release();
                Singleton<CommunicationChannelEuemRelayServer>.Instance.Stop();
                Singleton<CommunicationChannelEuemRelayServer>.Release();
                Singleton<CommunicationChannelDvcControllerServer>.Instance.Stop();
                Singleton<CommunicationChannelDvcControllerServer>.Release();

                // Shutdown IO Completion Port
                Singleton<SendReceiveManager>.Instance.Stop();
                Singleton<SendReceiveManager>.Release();
                // The completion port is the last I/O piece stopped, after every channel and
                // SendReceiveManager, the reverse of OnStart, where it starts before the channels.
                Singleton<IOCompletionPort>.Instance.Stop();
                Singleton<IOCompletionPort>.Release();

                // Unregister Messages
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_LOCK_WORKSTATION_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_SESSION_CHANGE_NOTIFICATION_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_USER_TOKEN_HANDLE_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_NOTIFY_PRINTER_SERVICE_RESPONSE);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DISPLAY_HSCARD_PIN_DIALOG_RESPONSE);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_NOTIFY_SESSION_DISCONNECT_RESPONSE);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_INITIATE_SYSTEM_SHUTDOWN_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_WTS_DISCONNECT_SESSION_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_GET_LAST_INPUT_INFO_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_WINLOGON_NOTIFICATION_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_RPCA_TAKEOVER_CONTROL_RSP);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_VC_SEND_EUEM_DATA_REQ);

                // VDA
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_XD_VC_BROKERED_REMOTE_SESSION_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_LAUNCH_ON_FU_CHOICE_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_APP_LAUNCH_INFO_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_NOTIFY_APP_EVENT_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_ENUM_RS_APPS_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_DESKTOP_GET_CM_DATA_REQ);

                // Config / Policy settings
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_CONFIG_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_VALUETYPE_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_BOOL_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_NUMBER_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_STRING_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_MULTISTRING_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_CHILDNAMES_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_BINARY_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_STATE_REQ);
                Message.UnregisterMessageType((int)MessageTypes.PICA_MSG_POLICY_GET_DYNAMIC_REQ);

                // Shutdown SessionManager
                Singleton<SessionManager>.Release();

                //Cleanup Hot Cache Manager
                Singleton<HotCache>.Instance.Dispose();
                // HotCache is disposed and then released. CustomThreadPool is shut down and
                // released next, and CtxFufHost is only stopped, with its singleton left in place.
                Singleton<HotCache>.Release();

                // Cleanup CustomThreadPool
                Singleton<CustomThreadPool>.Instance.Shutdown();
                Singleton<CustomThreadPool>.Release();
                Singleton<CtxFufHost>.Instance.StopCtxFufHost();
            }
            catch (Exception ex)
            {
                // Any failure skips the remaining teardown steps and is rethrown to OnStop or
                // OnShutdown after logging.
                ft.Except(ex);
                throw;
            }

            ft.Exit();
        }

        /// <summary>
        /// Historical reasons that prevent Obrotro.PortICA.GpCseClientDLL.dll from being loaded as expected.
        /// </summary>
        private void ForceEarlyLoadOfGpCseClientDll()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                OperatingSystem os = Environment.OSVersion;
                ft.Log("OS Version: Major: {0} Minor: {1}", os.Version.Major, os.Version.Minor);
                // Acts only when the OS reports version 6.1, which the trace text calls Windows 7;
                // every other major/minor pair returns at once.
                if (os.Version.Major != 6 || os.Version.Minor != 1)
                {
                    ft.Exit("Not Windows 7 => do nothing => return immediately");
                    return;
                }

                // The registry flag is consulted only after the OS check and defaults to enabled,
                // so the DLL is loaded on 6.1 unless a DWORD 0 is set.
                if (!IsEarlyLoadOfGpCseClientDllEnabled)
                {
                    ft.Exit("Disabled via 'EarlyLoadOfGpCseClientDllEnabled' => do nothing => return immediately");
                    return;
                }

                string dllPath = "";
                // Opened in the default registry view. A missing key, or a value that is not a
                // plain string (an expandable string included), throws ApplicationException; the
                // outer catch logs it and startup continues without the DLL.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\GroupPolicy"))
                {
                    if (rk != null)
                    {
                        /*
                         * NOTE: We do not use the shared constant provided by GpCseClientDll
                         * system GroupPolicy folder to avoid dependency.
                         */
                        object regVal = rk.GetValue("CseClientDllName"); // CseClientDllSystemName
                        if (regVal != null && rk.GetValueKind("CseClientDllName") == RegistryValueKind.String)
                        {
                            dllPath = (string)regVal;
                        }
                        else
                        {
                            throw new ApplicationException("Failed to read registry value 'HKLM\\SOFTWARE\\Obrotro\\GroupPolicy\\CseClientDllName'");
                        }
                    }
                    else
                    {
                        throw new ApplicationException(@"Failed to open registry key 'HKLM\SOFTWARE\Obrotro\GroupPolicy'");
                    }
                }
                ft.Log(FunctionTraceLevel.Normal, "Client-Side Extension DLL path: {0}", dllPath);

                // LoadLibrary returns a zero handle on failure, and the last Win32 error is read
                // immediately, before another call can overwrite it. The handle is not kept, so
                // the DLL stays loaded for the life of the process.
                if (Kernel32.LoadLibrary(dllPath) == IntPtr.Zero)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.Error, "LoadLibrary failed with last error: {0}", lastError);
                    throw new ApplicationException("Failed to dynamically load Client-Side Extension DLL: " + dllPath);
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Enables delivery of OnPowerEvent, OnSessionChange and OnShutdown, and sets the name
        /// ServiceBase reports to the service control manager, which has to match the installed
        /// service name.
        /// </summary>
        private void InitializeComponent()
        {
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            ServiceName = "PorticaService";
        }

        /// <summary>
        /// Takes trace settings from the first of three sources that supplies a level: the PicaSvc
        /// registry key, then ConfigurationManager's on-disk values, then group policy. The chosen
        /// source sets FunctionTrace.MaxLevel and adds a FileTraceListener when its file log level
        /// is positive. It relies on ConfigurationManager already being initialized.
        /// </summary>
        private void ConfigureTracing()
        {
            // Fallbacks for a tier that supplies only some settings: level 0 and the file name
            // picaSvc.Log.
            int traceLevel = 0;
            int fileLogLevel = 0;
            string logPath = "picaSvc.Log";

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(PicaSvcRegKey);
                if (null != rk)
                {
                    // Only TraceLevel or LogFileLevel stored as a DWORD (a boxed Int32) let the
                    // registry tier win. A QWORD comes back as Int64 and a string fails the type
                    // test, so both are ignored, and LogPath alone does not count.
                    bool validRegKeyFound = false;
                    object value = rk.GetValue(TraceLevel);
                    if ((null != value) && (value is Int32))
                    {
                        validRegKeyFound = true;
                        traceLevel = (Int32)value;
                    }

                    value = rk.GetValue(LogFileLevel);
                    if ((null != value) && (value is Int32))
                    {
                        validRegKeyFound = true;
                        fileLogLevel = (Int32)value;
                    }

                    // LogPath is kept even when the registry tier does not win. For example, with
                    // only LogPath set here and a config-file trace level of 3 but no file path,
                    // the config-file tier uses this registry path.
                    value = rk.GetValue(LogPath);
                    if ((null != value) && (value is String))
                    {
                        logPath = (String)value;
                    }

                    if (validRegKeyFound)
                    {
                        Trace.WriteLine("PicaSvc::Tracing enabled through registry.");

                        // The int is cast to the enum without a range check, so any number is
                        // stored as the maximum level.
                        FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;

                        // Register trace file listener
                        if (fileLogLevel > 0)
                        {
                            // The listener is added only for a positive level. The level is passed
                            // as uint, so the > 0 check also keeps negative values from wrapping
                            // to huge numbers.
                            Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
                        }
                        Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + traceLevel.ToString());
                        Trace.WriteLine("PicaSvc::FileLogLevel = " + fileLogLevel.ToString());
                        Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);

                        // Returning here skips both later tiers.
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // A registry exception is written only to Trace. Control falls through to the
                // config-file tier with whatever values were read before the failure.
                Trace.WriteLine("PicaSvc::Exception caught during TraceReg config. " + (e == null ? null : e.ToString()));
            }

            bool validCfgFileFound = false;
            ConfigurationManager configMgr = Singleton<ConfigurationManager>.Instance;
            // Only values of 0 or more count as set, so 0 still makes this tier win and sets
            // MaxLevel to 0.
            if (configMgr.OnDiskTraceLevel >= 0)
            {
                validCfgFileFound = true;
                traceLevel = configMgr.OnDiskTraceLevel;
            }
            if (configMgr.OnDiskLogFileLevel >= 0)
            {
                validCfgFileFound = true;
                fileLogLevel = configMgr.OnDiskLogFileLevel;
            }
            if (!String.IsNullOrEmpty(configMgr.OnDiskLogFilePath))
            {
                logPath = configMgr.OnDiskLogFilePath;
            }
            if (validCfgFileFound)
            {
                Trace.WriteLine("PicaSvc::Tracing enabled through porticaConfig.xml.");

                FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;

                // Register trace file listener
                if (fileLogLevel > 0)
                {
                    Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
                }
                Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + traceLevel.ToString());
                Trace.WriteLine("PicaSvc::FileLogLevel = " + fileLogLevel.ToString());
                Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);

                return;
            }

            // Lastly, get properties from AD-based policy.
            Obrotro.ICA.PicaSessionParametersAccessors picaSessionAccessors = new Obrotro.ICA.PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.None, GroupPolicy.Accessors.CacheSetting.Latch);

            // The policy tier is used only when neither earlier tier supplied a level, and it
            // overwrites all three values, including any log path read from the registry or the
            // file.
            traceLevel = picaSessionAccessors.FunctionTraceLevel;
            fileLogLevel = picaSessionAccessors.FileLogLevel;
            logPath = picaSessionAccessors.FileLogPath;

            // GPMC trims leading and trailing spaces from input elements;
            // so we trim only null character ('\0') from the accessor's return
            // string before starting to use it as a local variable.
            logPath = logPath.Trim(new char[] { ' ', '\0' });

            // The trim above removes both spaces and NUL characters from each end, so a policy
            // string padded with NULs becomes the bare path. This tier has no found-check and
            // always applies its values.
            FunctionTrace.MaxLevel = (FunctionTraceLevel)traceLevel;

            // Register trace file listener
            if (fileLogLevel > 0)
            {
                Trace.Listeners.Add(new FileTraceListener(logPath, (uint)fileLogLevel));
            }
            Trace.WriteLine("PicaSvc::Trace Configured through AD.");
            Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + traceLevel.ToString());
            Trace.WriteLine("PicaSvc::FileLogLevel = " + fileLogLevel.ToString());
            Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);
        }
        #endregion
        /// <summary>
        /// Standard ServiceBase disposal: the components container is released only when disposing
        /// is true, and the base call runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
