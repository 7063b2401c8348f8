using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Threading;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Advapi32;
using CDE;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// This class maintains a hot cache of fasttrack data that will sent to, and used by, the obrotro tray icon.  Creating 
    /// and initializing a hot cache object will create (if necessary), or attach to the shared memory block that keeps 
    /// track of the hot cache data.  It will also create, or attach to, the event upon which a single thread of execution
    /// can wait/sleep, upon to an event that is being signalled.  This implies for the multiple threads within a single 
    /// application instance (or within multiple application instances), that there will be a single tray icon monitoring
    /// thread for the entire machine.
    /// </summary>
    internal class HotCache : IDisposable
    {
        /// <summary>
        /// This structure is used within the cached shared memory.  However, it functions as a list of constants to which
        /// we do a mapping from [name_of_variable] to a specified id.
        /// </summary>
        private struct CacheData
        {
            public int IsIcaSessionRunning;
            public int PorticaState;
            public int ConnectionId;
            public int MinOutstandingBufferLimit;
            public int MaxOutstandingBufferLimit;
            public int MaxOutstandingMillisecs;
            public int SndRecSleep;
            public int FastAcknowledge;
            public int SendSilence;
            public int CallbackDelta;
            public int EnableAdaptiveBuffer;
            public int EnablePCMGovernor;
            public int PCMOutputFormat;
            public int PCMSamplesPerSec;
            public int PCMChannels;
            public int PCMBitsPerSample;
            public int ClientAudioQuality;
            public int ClientAudioQualityPolicy;
            public int PolicyDisableClientAudioMapping;
            public int PolicyTurnOnClientAudioMicrophone;
            public int PrintSessionState;
            public int PolicyTurnOffWallpaper;
            public int PolicyTurnOffMenuWindowAnimation;
            public int PolicyDoNotShowWindowContentsWhileDragging;
            public int SpeedScreenMultimediaEnabled;
            public int SpeedScreenMultimediaShadowDisable;
            public int SpeedScreenMultimediaUseDefaultBufferSize;
            public int SpeedScreenMultimediaUserBufferSize;
            public int IsSmartCard;
            public int PolicyTurnOnClientAudioMicrophonePolicyState;
            public int SessionId;
            public int IcaSessionId;
            public int ResultantSdkState;
            public int SessionLoggedOn;
            public int ConnectTimeLo;
            public int ConnectTimeHi;
            public int DisconnectTimeLo;
            public int DisconnectTimeHi;
            public int LogonTimeLo;
            public int LogonTimeHi;
            public int LastDisconnectedIcaSessionId;
            public int IsIcaSessionDisconnecting;
        }

        /// <summary>
        /// Each offset is taken from CacheData with Marshal.OffsetOf rather than written as a
        /// number, so it follows the struct. A name passed here that has no matching field throws
        /// when the type initializer runs, which makes the whole class unusable.
        /// </summary>
        private static readonly IntPtr IsIcaSessionRunningOffset = 
            Marshal.OffsetOf(typeof(CacheData), "IsIcaSessionRunning");

        private static readonly IntPtr PorticaStateOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PorticaState");

        private static readonly IntPtr ConnectionIdOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ConnectionId");
            
        private static readonly IntPtr MinOutstandingBufferLimitOffset = 
            Marshal.OffsetOf(typeof(CacheData), "MinOutstandingBufferLimit");
  
        private static readonly IntPtr MaxOutstandingBufferLimitOffset = 
            Marshal.OffsetOf(typeof(CacheData), "MaxOutstandingBufferLimit");
  
        private static readonly IntPtr MaxOutstandingMillisecsOffset = 
            Marshal.OffsetOf(typeof(CacheData), "MaxOutstandingMillisecs");

        private static readonly IntPtr SndRecSleepOffset = 
            Marshal.OffsetOf(typeof(CacheData), "SndRecSleep");

        private static readonly IntPtr FastAcknowledgeOffset = 
            Marshal.OffsetOf(typeof(CacheData), "FastAcknowledge");

        private static readonly IntPtr SendSilenceOffset = 
            Marshal.OffsetOf(typeof(CacheData), "SendSilence");

        private static readonly IntPtr CallbackDeltaOffset = 
            Marshal.OffsetOf(typeof(CacheData), "CallbackDelta");

        private static readonly IntPtr EnableAdaptiveBufferOffset = 
            Marshal.OffsetOf(typeof(CacheData), "EnableAdaptiveBuffer");
    
        private static readonly IntPtr EnablePCMGovernorOffset = 
            Marshal.OffsetOf(typeof(CacheData), "EnablePCMGovernor");

        private static readonly IntPtr PCMOutputFormatOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PCMOutputFormat");

        private static readonly IntPtr PCMSamplesPerSecOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PCMSamplesPerSec");

        private static readonly IntPtr PCMChannelsOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PCMChannels");

        private static readonly IntPtr PCMBitsPerSampleOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PCMBitsPerSample");

        private static readonly IntPtr ClientAudioQualityOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ClientAudioQuality");

        private static readonly IntPtr ClientAudioQualityPolicyOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ClientAudioQualityPolicy");

        private static readonly IntPtr PolicyDisableClientAudioMappingOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PolicyDisableClientAudioMapping");

        private static readonly IntPtr PolicyTurnOnClientAudioMicrophoneOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOnClientAudioMicrophone");

        private static readonly IntPtr PrintSessionStateOffset = 
            Marshal.OffsetOf(typeof(CacheData), "PrintSessionState");

        private static readonly IntPtr PolicyTurnOffWallpaperOffset =
            Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOffWallpaper");

        private static readonly IntPtr PolicyTurnOffMenuWindowAnimationOffset =
            Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOffMenuWindowAnimation");

        private static readonly IntPtr PolicyDoNotShowWindowContentsWhileDraggingOffset =
            Marshal.OffsetOf(typeof(CacheData), "PolicyDoNotShowWindowContentsWhileDragging");

        private static readonly IntPtr SpeedScreenMultimediaEnabledOffset =
            Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaEnabled");

        private static readonly IntPtr SpeedScreenMultimediaShadowDisableOffset =
            Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaShadowDisable");

        private static readonly IntPtr SpeedScreenMultimediaUseDefaultBufferSizeOffset =
            Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaUseDefaultBufferSize");

        private static readonly IntPtr SpeedScreenMultimediaUserBufferSizeOffset =
            Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaUserBufferSize");

        private static readonly IntPtr IsSmartCardOffset =
            Marshal.OffsetOf(typeof(CacheData), "IsSmartCard");

        private static readonly IntPtr IsIcaSessionDisconnectingOffset =
            Marshal.OffsetOf(typeof(CacheData), "IsIcaSessionDisconnecting");

        /// <summary>
        /// This reads the PolicyTurnOnClientAudioMicrophonePolicyState field, even though the
        /// constant's name repeats "Offset". It is separate from
        /// PolicyTurnOnClientAudioMicrophoneOffset, which holds the on/off value.
        /// </summary>
        private static readonly IntPtr PolicyTurnOnClientAudioMicrophoneOffsetPolicyStateOffset =
            Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOnClientAudioMicrophonePolicyState");
            
        private static readonly IntPtr SessionIdOffset = 
            Marshal.OffsetOf(typeof(CacheData), "SessionId");
            
        private static readonly IntPtr IcaSessionIdOffset = 
            Marshal.OffsetOf(typeof(CacheData), "IcaSessionId");

        private static readonly IntPtr ResultantSdkStateOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ResultantSdkState");

        private static readonly IntPtr SessionLoggedOnOffset = 
            Marshal.OffsetOf(typeof(CacheData), "SessionLoggedOn");
            
        // Values at the last time a ConnectionId was set
        private static readonly IntPtr ConnectTimeLoOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ConnectTimeLo");

        private static readonly IntPtr ConnectTimeHiOffset = 
            Marshal.OffsetOf(typeof(CacheData), "ConnectTimeHi");

        // Values at the last time a disconnect occurred 
        private static readonly IntPtr DisconnectTimeLoOffset = 
            Marshal.OffsetOf(typeof(CacheData), "DisconnectTimeLo");

        private static readonly IntPtr DisconnectTimeHiOffset = 
            Marshal.OffsetOf(typeof(CacheData), "DisconnectTimeHi");

        // Values at the last time the SdkSession was changed to logged on
        private static readonly IntPtr LogonTimeLoOffset = 
            Marshal.OffsetOf(typeof(CacheData), "LogonTimeLo");

        private static readonly IntPtr LogonTimeHiOffset = 
            Marshal.OffsetOf(typeof(CacheData), "LogonTimeHi");
            
        // Value of the last session id which was disconnected
        private static readonly IntPtr LastDisconnectedIcaSessionIdOffset = 
            Marshal.OffsetOf(typeof(CacheData), "LastDisconnectedIcaSessionId");
        
        /// <summary>
        /// The "Global\" prefix places both objects in the machine-wide namespace, so every session
        /// and process that opens these names shares one block and one event.
        /// </summary>
        private const string HotCacheMemName = "Global\\PicaHotCache";
        private const string HotCacheEventName = "Global\\PicaHotCacheEvent";

        // - Local service account (BUILTIN\LOCAL_SERVICE)  - creator
        // - Authenticated users (NT AUTHORITY\Authenticated_Users) - access to winlogon to read structure data
        // - Windows App Container for tray (S-1-15-2-1) - access to explorer to read structure data
        private const string MemMappedFileSddl = "D:(A;;GA;;;LS)(A;;GR;;;AU) (A;;GR;;;S-1-15-2-1)";

        private IntPtr _memMappedFile;
        private IntPtr _viewOfFile;
        private EventWaitHandle _event;
        /// <summary>
        /// This one lock guards the cached fields and the writes to the shared view. It guards them
        /// only within this process; other processes read the block without any lock.
        /// </summary>
        private object _lock;
        
        /// <summary>
        /// These fields mirror what has been written to shared memory. The setters compare against
        /// them to skip redundant writes and redundant event pulses.
        /// </summary>
        private bool _bIsIcaSessionRunning;
        private StackManager.StackState _state;
        private PrintManager.SessionState _printSessionState;
        private bool _bIsSmartCard;
        private bool _bIsIcaSessionDisconnecting;
        private int _SessionId;
        // _icaSessionId is a strange beast.  It should, and is, always valid when _bIsIcaSessionRunning is true.  It's 
        // actually better if we cache the most recent notified value, which is typically in a disconnect.  We need that
        // information so that the Obrotro session monitoring thread can detect that the session disconnect wasn't a
        // normal VC session disconnect, but one caused either by logoff or through Portica service termination.
        private int _icaSessionId;
        private IcaStackStateEnum _ResultantSdkState;
        private bool _SessionLoggedOn;
        
        /// <summary>
        /// Constructs the hot cache object.  This includes opening or creating the hot cache file based mapping and manual-reset event.  We
        /// use one single event for this.
        /// </summary>
        public HotCache()
        {
            // The lock is created first, before anything that can throw, because InitDefaults and
            // every setter rely on it.
            _lock = new object();

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            IntPtr securityDescriptor = IntPtr.Zero;

            try
            {   
                // These three SIDs mirror the three entries of MemMappedFileSddl, so the event and
                // the memory block grant the same principals access.
                var localService = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                var authenticatedUser = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                var tray = new SecurityIdentifier("S-1-15-2-1");

                EventWaitHandleSecurity eventsecurity = new EventWaitHandleSecurity();
                // Only the local service account may signal and reset the event. The other two
                // principals get only Synchronize, which lets them wait on it but not set it.
                EventWaitHandleRights fullControlRights = EventWaitHandleRights.Modify | EventWaitHandleRights.Delete | EventWaitHandleRights.Synchronize;
                eventsecurity.AddAccessRule(new EventWaitHandleAccessRule(localService, fullControlRights, AccessControlType.Allow));
                eventsecurity.AddAccessRule(new EventWaitHandleAccessRule(authenticatedUser, EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                eventsecurity.AddAccessRule(new EventWaitHandleAccessRule(tray, EventWaitHandleRights.Synchronize, AccessControlType.Allow));

                try
                {
                    // This creates the event as manual-reset and initially unsignalled. If the
                    // event already exists, the call opens it instead, and the security passed
                    // here is ignored.
                    _event = new EventWaitHandle(false, EventResetMode.ManualReset, HotCacheEventName, out _, eventsecurity);
                }
                catch (UnauthorizedAccessException)
                {
                    functionTrace.Log("Try attaching to existing HotCache event");
                    _event = EventWaitHandle.OpenExisting(HotCacheEventName, fullControlRights);
                }
                
                ulong securityDescriptorSize = 0;

                // Revision 1 is the only SDDL revision. The descriptor is allocated by the system
                // and must be released with LocalFree, which the finally block does whether or not
                // later steps throw.
                if (!Advapi32.ConvertStringSecurityDescriptorToSecurityDescriptor(MemMappedFileSddl, 1, ref securityDescriptor, ref securityDescriptorSize))
                {
                    int lastError = Marshal.GetLastWin32Error();
                    functionTrace.Log("Failed to create security descriptor for mem mapped file, error: {0}", lastError);
                    throw new Win32ErrorException(lastError, String.Format("{0} {1}", Resources.HotCache_CreateSecDescriptorException, lastError));
                }

                var securityAttributes = new SECURITY_ATTRIBUTES();
                securityAttributes.Length = (uint)securityDescriptorSize;
                securityAttributes.SecurityDescriptor = securityDescriptor;
                securityAttributes.InheritHandle = false;
                
                // Create the shared memory
                _memMappedFile = MemMappedFile.CreateFileMapping(unchecked((uint)(-1)), ref securityAttributes, MemMappedFile.PAGE_READWRITE, 0, (uint)Marshal.SizeOf(typeof(CacheData)), HotCacheMemName);

                if (IntPtr.Zero == _memMappedFile)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    functionTrace.Log("Failed to create file mapping, error: {0}", lastError);
                    throw new Win32ErrorException(lastError, String.Format("{0} {1}", Resources.HotCache_CreateFileMappingException, lastError));
                }
    
                // Size 0 maps the whole section starting at offset 0, so the view covers the full
                // CacheData layout.
                _viewOfFile = MemMappedFile.MapViewOfFile(_memMappedFile, MemMappedFile.FILE_MAP_WRITE, 0, 0, 0);

                if (IntPtr.Zero == _viewOfFile)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    functionTrace.Log("Failed to map view of file, error: {0}", lastError);
                    throw new Win32ErrorException(lastError, String.Format("{0} {1}", Resources.HotCache_MapViewFileException, lastError));
                }

                // InitDefaults runs only after both the event and the view exist, because every
                // setter it calls writes through _viewOfFile and pulses _event. It runs even when
                // attaching to a block that another instance created, so it overwrites the values
                // already there.
                InitDefaults();
            }
            finally
            {
                // The descriptor is needed only while the mapping is being created. It is freed
                // here on both the success path and the failure path.
                if (IntPtr.Zero != securityDescriptor)
                {
                    Kernel32.LocalFree(securityDescriptor);
                }
                functionTrace.Exit();
            }
        }
        
        /// <summary>
        /// Default destructor - just calls the cleanup method.
        /// </summary>
        ~HotCache()
        {
            Cleanup();
        }

        #region IDisposable Members

        /// <summary>
        /// Deterministic cleanup.  Just calls the cleanup method, then suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            // Cleanup zeroes each handle after releasing it, so calling it again from Dispose or
            // from the finalizer does nothing further.
            Cleanup();
            GC.SuppressFinalize(this);
        }

        #endregion
        
        /// <summary>
        /// Sets all the variables to the default values, and sets these values within the shared memory object.
        /// </summary>
        private void InitDefaults()
        {
            // We first preset every cached value to something other than its default, in order to get the defaults set 
            // in the SHM file, since the setters will only do this if the current value does not match.
            _bIsIcaSessionRunning = true;
            _state = StackManager.StackState.Shutdown;
            _printSessionState = PrintManager.SessionState.Ended;
            _bIsSmartCard = true;
            _bIsIcaSessionDisconnecting = true;
            // These values are arbitrary non-zero markers. They only have to differ from the
            // defaults assigned below, 0 for SessionId and -1 for the ICA session id.
            _SessionId = 0xBADF00D;
            _icaSessionId = 0xBADBEEF;
            _ResultantSdkState = IcaStackStateEnum.Offline;
            _SessionLoggedOn = true;

            // With the cached flag preset to true, this call takes the "stopped running" branch.
            // That branch raises the disconnect events and writes the preset ICA id as
            // LastDisconnectedIcaSessionId, then stores -1 as the ICA session id.
            SetIsIcaSessionRunning(false, -1);
            State = StackManager.StackState.Idle;
            // SetSequenceId has no cached field, so it always writes. It needs no preset.
            SetSequenceId(0);
            PrintSessionState = PrintManager.SessionState.Idle;
            IsSmartCard = false;
            IsIcaSessionDisconnecting = false;
            SessionId = 0;
            ResultantSdkState = IcaStackStateEnum.Available;
            // SessionLoggedOn is preset to true, so setting it to false here writes the default
            // without recording a logon time.
            SessionLoggedOn = false;
        }

        /// <summary>
        /// The cleanup method accomplishes the freeing of the shared memory object, the event object and the view of 
        /// file.  This will ideally close all the handles.
        /// </summary>
        private void Cleanup()
        {
            if (_viewOfFile != IntPtr.Zero)
            {
                MemMappedFile.UnmapViewOfFile(_viewOfFile);
                _viewOfFile = IntPtr.Zero;
            }

            if (_memMappedFile != IntPtr.Zero)
            {
                Kernel32.CloseHandle(_memMappedFile);
                _memMappedFile = IntPtr.Zero;
            }

            if (_event != null)
            {
                _event.Close();
                _event = null;
            }
        }

        /// <summary>
        /// A method which would convert the timestamp for the current system time into
        /// a pair of 32 bit values corresponding to the low and high bytes of the 64
        /// bit file time value.
        /// </summary>
        /// <param name="FileTimeLo">The low 32 bit of the file time, made a method out parameter</param>
        /// <param name="FileTimeHi">The high 32 bit of the file time, made a method out parameter</param>
        private void GetSystemTimeAsFileTime(out uint FileTimeLo, out uint FileTimeHi)
        {
            // ToFileTime converts the local time to UTC and returns 100-nanosecond ticks since
            // 1601. For example, 0x01D9000012345678 splits into Lo 0x12345678 and Hi 0x01D90000.
            long l = DateTime.Now.ToFileTime();
            try
            {
                // The mask keeps the low 32 bits, and the shift keeps the high 32 bits. Both casts
                // to uint keep the bit pattern unchanged.
                FileTimeLo = (uint) (l & 0xFFFFFFFF);
                FileTimeHi = (uint)(l >> 32);
            }
            catch (OverflowException)
            {
                FileTimeLo = 0;
                FileTimeHi = 0;
            }
        }
        
        /// <summary>
        /// Wrapper function for ConnectTimeOffset + current time
        /// </summary>
        private void SetConnectTime()
        {
            // Both halves are written under the lock, so another caller in this process cannot
            // interleave a different time between the two writes. A reader in another process can
            // still see one half updated before the other.
            lock (_lock)
            {
                uint FileTimeLo;
                uint FileTimeHi;
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);

                // The uint halves are cast to int only to fit WriteInt32. The bits are stored
                // unchanged, so a Lo of 0x80000000 lands in memory as the same four bytes.
                Marshal.WriteInt32(
                    _viewOfFile,
                    ConnectTimeLoOffset.ToInt32(),
                    (int)FileTimeLo);

                Marshal.WriteInt32(
                    _viewOfFile,
                    ConnectTimeHiOffset.ToInt32(),
                    (int)FileTimeHi);
            }
        }

        /// <summary>
        /// Wrapper function for DisconnectTimeOffset + current time
        /// </summary>
        private void SetDisconnectTime()
        {
            lock (_lock)
            {
                uint FileTimeLo;
                uint FileTimeHi;
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);

                Marshal.WriteInt32(
                    _viewOfFile,
                    DisconnectTimeLoOffset.ToInt32(),
                    (int)FileTimeLo);

                Marshal.WriteInt32(
                    _viewOfFile,
                    DisconnectTimeHiOffset.ToInt32(),
                    (int)FileTimeHi);
            }
        }

        /// <summary>
        /// Wrapper function for LogonTimeOffset + Current time info.
        /// </summary>
        private void SetLogonTime()
        {
            lock (_lock)
            {
                uint FileTimeLo;
                uint FileTimeHi;
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);

                Marshal.WriteInt32(
                    _viewOfFile,
                    LogonTimeLoOffset.ToInt32(),
                    (int)FileTimeLo);

                Marshal.WriteInt32(
                    _viewOfFile,
                    LogonTimeHiOffset.ToInt32(),
                    (int)FileTimeHi);
            }
        }
        /// <summary>
        /// Retrieves whether the ICA session is currently running. 
        /// </summary>
        /// <returns>true if running, false otherwise.</returns>
        public bool GetIsIcaSessionRunning()
        {
            // This returns the in-process cache. It does not read the shared block, so it reflects
            // only what this instance has set.
            lock (_lock)
            {
                return _bIsIcaSessionRunning;
            }
        }

        /// <summary>
        /// Retrieves whether the ICA session is currently running.  The value for the ica session id is returned through a ref param.
        /// </summary>
        /// <param name="icaSessionId">ica session id, set only while running.</param>
        /// <returns>true if running, false otherwise.</returns>
        public bool GetIsIcaSessionRunning(ref int icaSessionId)
        {
            lock (_lock)
            {
                // When the session is not running, icaSessionId is left exactly as the caller
                // passed it in. Callers must pre-set it if they need a known value in that case.
                if (_bIsIcaSessionRunning)
                {
                    icaSessionId = _icaSessionId;
                }

                return _bIsIcaSessionRunning;
            }
        }

        /// <summary>
        /// Sets whether the ICA session is currently running.  The event will be pulsed if any change 
        /// occurs to the hot cache.
        /// Is called from the StackManager thread as well as from the VirtualChannel thread.
        /// </summary>
        /// <param name="isIcaRunning">true if running, false otherwise.</param>
        /// <param name="icaSessionId">ICA Session ID of the current session.</param>
        public void SetIsIcaSessionRunning(bool isIcaRunning, int icaSessionId = -1)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Trivial);
            functionTrace.Log("isIcaRunning={0}, icaSessionId={1}", isIcaRunning, icaSessionId);
            // Both the running flag and the ICA id are updated under one lock and announced with a
            // single pulse, so a waiter never gets two wake-ups for one call.
            lock (_lock)
            {
                bool changed = false;
                if (isIcaRunning != _bIsIcaSessionRunning)
                {
                    if (isIcaRunning)
                    {
                        // Connect telemetry uses the new id passed in. The disconnect path below
                        // uses the previously stored _icaSessionId for the stress event.
                        IcaStressEvent.IcaConnectComplete((UInt32)icaSessionId);
                        ObrotroProvider.EventWriteEventIcaSessionConnected((UInt32)icaSessionId);
                    }
                    else
                    {
                        IcaStressEvent.IcaDisconnect((UInt32)_icaSessionId);
                        ObrotroProvider.EventWriteEventIcaSessionDisconnected((UInt32) icaSessionId);
                        // This must run before _icaSessionId is replaced further down, so that
                        // LastDisconnectedIcaSessionId records the id of the session that just
                        // ended rather than the new one.
                        Marshal.WriteInt32(_viewOfFile, LastDisconnectedIcaSessionIdOffset.ToInt32(), _icaSessionId);
                    }


                    _bIsIcaSessionRunning = isIcaRunning;

                    Marshal.WriteInt32(
                        _viewOfFile,
                        IsIcaSessionRunningOffset.ToInt32(),
                        Convert.ToInt32(isIcaRunning));

                    changed = true;
                }
                
                // The id is compared and stored independently of the running flag. A new id with
                // no change in running state still updates the block and pulses.
                if (icaSessionId != _icaSessionId)
                {
                    _icaSessionId = icaSessionId;
                    Marshal.WriteInt32(_viewOfFile, IcaSessionIdOffset.ToInt32(), icaSessionId);
                    changed = true;
                }

                if (changed)
                {
                    // Set immediately followed by Reset on a manual-reset event acts as a pulse.
                    // Threads already waiting are released, but a watcher that is not waiting at
                    // that moment misses it and has to read the block itself.
                    _event.Set();
                    _event.Reset();
                }
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Sets the state of the portica.  This will pulse the event if different from the current.
        /// Is called from the VirtualChannel thread.
        /// </summary>
        public StackManager.StackState State
        {
            set
            {
                bool isConnected = false;
                // The connect time is recorded after the lock is released, and SetConnectTime
                // takes the lock again. A reader in this process can therefore briefly see
                // Connected before the new connect time.
                lock (_lock)
                {
                    if (value != _state)
                    {
                        _state = value;

                        Marshal.WriteInt32(_viewOfFile, PorticaStateOffset.ToInt32(), (int) value);

                        _event.Set();
                        _event.Reset();

                        // A connect time is recorded only when the state changes to Connected.
                        // Setting Connected again while already Connected keeps the earlier time.
                        isConnected = value == StackManager.StackState.Connected;
                    }
                }
                if (isConnected)
                {
                    SetConnectTime();   
                }
            }
        }

        /// <summary>
        /// Sets the sequence id.
        /// Is called from the StackManager thread.
        /// </summary>
        /// <param name="id">sequence of the current portica session.</param>
        public void SetSequenceId(UInt32 id)
        {
            lock (_lock)
            {
                // The id is a UInt32 stored as an int. A value above int.MaxValue keeps its bit
                // pattern and reads back negative if treated as signed.
                Marshal.WriteInt32(_viewOfFile, ConnectionIdOffset.ToInt32(), (int) id);

                // Normally, we only wish to signal the event when the value changes.  But, because it is semantically 
                // unusual for the sequence id to be zero, and also so that the tray icon can start up mid session and 
                // latch on, we will just call the event every time we get a sequence id call.  Generally, this occurs
                // only once per session.
                _event.Set();
                _event.Reset();
            }
        }

        /// <summary>
        /// Sets the allocation's minimum outstanding buffer limit for audio, to the value specified by the policy.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateMinOutstandingBufferLimit()
        {
            UInt32 outstandingBufferLimit = 0;     

            // If the configuration lookup leaves the value untouched, 0 is written. The same
            // applies to every Update method that starts from a zero or false default.
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.MinOutstandingBufferLimit, ref outstandingBufferLimit);

            Marshal.WriteInt32(
                _viewOfFile, 
                MinOutstandingBufferLimitOffset.ToInt32(), 
                (int) outstandingBufferLimit);

            // This pulses on every call, even when the value is unchanged, because there is no
            // cached field to compare against. The same holds for all the Update methods.
            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets the allocation's maximum outstanding buffer limit for audio, to the value specified by the policy.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateMaxOutstandingBufferLimit()
        {
            UInt32 outstandingBufferLimit = 0;     

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.MaxOutstandingBufferLimit, ref outstandingBufferLimit);

            Marshal.WriteInt32(
                _viewOfFile, 
                MaxOutstandingBufferLimitOffset.ToInt32(), 
                (int) outstandingBufferLimit);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets the maximum amount of milliseconds the buffer can stay outstanding at the server for audio, to the value specified by the policy.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateMaxOutstandingMillisecs()
        {
            UInt32 maxOutstandingMillisecs = 0;     

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.MaxOutstandingMillisecs, ref maxOutstandingMillisecs);

            Marshal.WriteInt32(
                _viewOfFile, 
                MaxOutstandingMillisecsOffset.ToInt32(), 
                (int) maxOutstandingMillisecs);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets the sound mapping sleep value.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateSndRecSleep()
        {
            UInt32 sndRecSleep = 0;

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.SndRecSleep, ref sndRecSleep);

            // The value is written and the event pulsed without taking _lock. The caller must
            // already hold it, as the summary requires.
            Marshal.WriteInt32(_viewOfFile, SndRecSleepOffset.ToInt32(), (int) sndRecSleep);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets whether to acknowledge immediately or after getting the client response.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateFastAcknowledge()
        {
            bool fastAck = false;

            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.FastAcknowledge, ref fastAck);

            Marshal.WriteInt32(_viewOfFile, FastAcknowledgeOffset.ToInt32(), Convert.ToInt32(fastAck));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets whether to create a thread for sending silence indications.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateSendSilence()
        {
            bool sendSilence = false;

            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.SendSilence, ref sendSilence);
    
            Marshal.WriteInt32(_viewOfFile, SendSilenceOffset.ToInt32(), Convert.ToInt32(sendSilence));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets a value indicating how soon the client callback gets triggered to send silence in ms.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateCallbackDelta()
        {
            uint callbackDelta = 0;     

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.CallbackDelta, ref callbackDelta);

            Marshal.WriteInt32(
                _viewOfFile, 
                CallbackDeltaOffset.ToInt32(), 
                (int) callbackDelta);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets whether to allow dynamic increasing/decreasing of the allocation bytes by analyzing the Silence indications received.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateEnableAdaptiveBuffer()
        {
            bool enableAdaptiveBuffer = false;

            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.EnableAdaptiveBuffer, ref enableAdaptiveBuffer);

            Marshal.WriteInt32(_viewOfFile, EnableAdaptiveBufferOffset.ToInt32(), Convert.ToInt32(enableAdaptiveBuffer));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets whether the audio rate should adjust dynamically to match the client playback rate (client delays) or to go at its own default rate.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateEnablePCMGovernor()
        {
            bool enablePCMGovernor = false;

            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.EnablePCMGovernor, ref enablePCMGovernor);

            Marshal.WriteInt32(_viewOfFile, EnablePCMGovernorOffset.ToInt32(), Convert.ToInt32(enablePCMGovernor));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// If PCM is used, this electronic representation of musical sounds defines their spectral group.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePCMOutputFormat()
        {
            UInt32 pcmOutputFormat = 0;     

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.PCMOutputFormat, ref pcmOutputFormat);

            Marshal.WriteInt32(
                _viewOfFile, 
                PCMOutputFormatOffset.ToInt32(), 
                (int) pcmOutputFormat);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// If PCM is used, this designates the number of sound samples taken per second.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePCMSamplesPerSec()
        {
            UInt32 pcmSamplesPerSec = 0;     

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.PCMSamplesPerSec, ref pcmSamplesPerSec);
            Marshal.WriteInt32(
                _viewOfFile, 
                PCMSamplesPerSecOffset.ToInt32(), 
                (int) pcmSamplesPerSec);
            
            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// If PCM is used, this designates the number of stereo channels in the audio stream.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePCMChannels()
        {
            UInt32 pcmChannels = 0;     
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.PCMChannels, ref pcmChannels);

            Marshal.WriteInt32(
                _viewOfFile, 
                PCMChannelsOffset.ToInt32(), 
                (int) pcmChannels);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// If PCM is used, this designates the quantity assigned to the intensity of each generated sound sample. 
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePCMBitsPerSample()
        {
            UInt32 pcmBitsPerSample = 0;     
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.PCMBitsPerSample, ref pcmBitsPerSample);

            Marshal.WriteInt32(
                _viewOfFile, 
                PCMBitsPerSampleOffset.ToInt32(), 
                (int) pcmBitsPerSample);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This is translated from the client audio quality policy. Medium quality means the sound stream is encoded with ADPCM, and high quality means the sound stream is forwarded in PCM, as-is.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateClientAudioQuality()
        {
            UInt32 clientAudioQuality = 0;

            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.ClientAudioQuality, ref clientAudioQuality);

            Marshal.WriteInt32(_viewOfFile, ClientAudioQualityOffset.ToInt32(), (int)clientAudioQuality);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This is the client audio quality policy state.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy state is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdateClientAudioQualityPolicy()
        {
            // The policy state is an enum written as its integer value. PolicyState.unknown is
            // written if the lookup leaves it untouched.
            PolicyState clientAudioQualityPolicyState = PolicyState.unknown;

            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.ClientAudioQualityPolicy,
                ref clientAudioQualityPolicyState);

            Marshal.WriteInt32(_viewOfFile,
                ClientAudioQualityPolicyOffset.ToInt32(), (int) clientAudioQualityPolicyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This is the client audio policy state.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy state is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePolicyDisableClientAudioMapping()
        {
            PolicyState disableClientAudioMappingState = PolicyState.unknown;

            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.DisableClientAudioMapping, ref disableClientAudioMappingState);

            Marshal.WriteInt32(
                _viewOfFile, 
                PolicyDisableClientAudioMappingOffset.ToInt32(),
                (int) disableClientAudioMappingState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This policy indicates whether to allow client audio input, or record audio from the client. The HDX client must be already configured to allow this capability.
        /// NOTE: this method does NOT lock the cache.  We can call this method only when we are 
        ///       already in context of a lock.  Yes, this is quite permissive.  It saves refactoring 
        ///       into a bunch of external, utility methods unless that is required.  The hot cache
        ///       could be regarded as a wrapper for accessing this information.
        ///       This method should be called everytime the policy value is queried or changed.
        /// Is called from the StackManager thread.
        /// </summary>
        public void UpdatePolicyTurnOnClientAudioMicrophone()
        {
            PolicyState policyState = PolicyState.unknown;
            bool on = false;
            // Both the policy state and the on/off value are read before anything is written, and
            // a single pulse covers both fields.
            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.TurnOnClientAudioMicrophonePolicyState, ref policyState);
            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.TurnOnClientAudioMicrophone, ref on);

            Marshal.WriteInt32(
                _viewOfFile,
                PolicyTurnOnClientAudioMicrophoneOffset.ToInt32(),
                Convert.ToInt32(on));

            // This writes the policy state enum through Convert.ToInt32, which gives the same
            // number as an int cast.
            Marshal.WriteInt32(
                _viewOfFile,
                PolicyTurnOnClientAudioMicrophoneOffsetPolicyStateOffset.ToInt32(),
                Convert.ToInt32(policyState));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Sets the state of the print session.  This will pulse the event if different from the current.
        /// Is called from the StackManager thread.
        /// </summary>
        public PrintManager.SessionState PrintSessionState
        {
            set
            {
                // Unlike the Update methods, this setter takes the lock itself and pulses only
                // when the state actually changes.
                lock (_lock)
                {
                    if (value != _printSessionState)
                    {
                        _printSessionState = value;
                        Marshal.WriteInt32(_viewOfFile, PrintSessionStateOffset.ToInt32(), (int) value);

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// This writes the wallpaper policy state as an int and always pulses. It takes no lock.
        /// </summary>
        public void UpdatePolicyTurnOffWallpaper()
        {
            PolicyState policyState = PolicyState.unknown;

            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.TurnOffWallpaper,
                ref policyState);

            Marshal.WriteInt32(_viewOfFile,
                PolicyTurnOffWallpaperOffset.ToInt32(),
                (int) policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This writes the menu and window animation policy state as an int and always pulses. It
        /// takes no lock.
        /// </summary>
        public void UpdatePolicyTurnOffMenuWindowAnimation()
        {
            PolicyState policyState = PolicyState.unknown;


            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.TurnOffMenuWindowAnimation,
                ref policyState);

            Marshal.WriteInt32(_viewOfFile,
                PolicyTurnOffMenuWindowAnimationOffset.ToInt32(),
                (int) policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This writes the drag-contents policy state as an int and always pulses. It takes no
        /// lock.
        /// </summary>
        public void UpdatePolicyDoNotShowWindowContentsWhileDragging()
        {
            PolicyState policyState = PolicyState.unknown;

            Singleton<ConfigurationManager>.Instance.GetPolicyState(ConfigSystem.DoNotShowWindowContentsWhileDragging,
                ref policyState);

            Marshal.WriteInt32(_viewOfFile,
                PolicyDoNotShowWindowContentsWhileDraggingOffset.ToInt32(),
                (int) policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This stores the flag as 1 or 0 and always pulses. It takes no lock.
        /// </summary>
        public void UpdateSpeedScreenMultimediaEnabled()
        {
            bool enableSpeedScreenMultimedia = false;
            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.SpeedScreenMultimediaEnabled,
                ref enableSpeedScreenMultimedia);

            Marshal.WriteInt32(_viewOfFile,
                SpeedScreenMultimediaEnabledOffset.ToInt32(),
                Convert.ToInt32(enableSpeedScreenMultimedia));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This is the only flag that starts from true. If the lookup leaves it untouched, 1 is
        /// written rather than 0.
        /// </summary>
        public void UpdateSpeedScreenMultimediaShadowDisable()
        {
            bool multimediaShadowDisable = true;
            Singleton<ConfigurationManager>.Instance.GetBoolValue(ConfigSystem.SpeedScreenMultimediaShadowDisable,
                ref multimediaShadowDisable);

            Marshal.WriteInt32(_viewOfFile,
                SpeedScreenMultimediaShadowDisableOffset.ToInt32(),
                Convert.ToInt32(multimediaShadowDisable));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This stores the flag as 1 or 0 and always pulses. It takes no lock.
        /// </summary>
        public void UpdateSpeedScreenMultimediaUseDefaultBufferSize()
        {
            bool multimediaUseDefaultBufferSize = false;
            Singleton<ConfigurationManager>.Instance.GetBoolValue(
                ConfigSystem.SpeedScreenMultimediaUseDefaultBufferSize,
                ref multimediaUseDefaultBufferSize);

            Marshal.WriteInt32(_viewOfFile,
                SpeedScreenMultimediaUseDefaultBufferSizeOffset.ToInt32(),
                Convert.ToInt32(multimediaUseDefaultBufferSize));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// The size is a uint stored as an int. Values above int.MaxValue keep their bit pattern.
        /// </summary>
        public void UpdateSpeedScreenMultimediaUserBufferSize()
        {
            uint multimediaUserBufferSize = 0;
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigSystem.SpeedScreenMultimediaUserBufferSize,
                ref multimediaUserBufferSize);

            Marshal.WriteInt32(_viewOfFile,
                SpeedScreenMultimediaUserBufferSizeOffset.ToInt32(),
                (int)multimediaUserBufferSize);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// This property indicates whether smart card redirection is currenting
        /// Is called from the VirtualChannel thread.
        /// </summary>
        public bool IsSmartCard
        {
            get
            {
                lock (_lock)
                {
                    return _bIsSmartCard;
                }

            }
            set
            {
                lock (_lock)
                {
                    // Writing and pulsing happen only on a change, so setting the same value
                    // repeatedly does not wake the watcher.
                    if (value != _bIsSmartCard)
                    {
                        _bIsSmartCard = value;
                        Marshal.WriteInt32(_viewOfFile, IsSmartCardOffset.ToInt32(), Convert.ToInt32(value));

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// This property indicates whether ica session letting go from Disconnected state (disconnect from all stack) to give NO_OP status to PICA orchestration
        /// Is called from the VirtualChannel thread.
        /// </summary>
        public bool IsIcaSessionDisconnecting
        {
            get
            {
                lock (_lock)
                {
                    return _bIsIcaSessionDisconnecting;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Writing and pulsing happen only on a change, so repeated sets with the same
                    // value produce no pulse.
                    if (value != _bIsIcaSessionDisconnecting)
                    {
                        _bIsIcaSessionDisconnecting = value;
                        Marshal.WriteInt32(_viewOfFile, IsIcaSessionDisconnectingOffset.ToInt32(), Convert.ToInt32(value));

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Stores the session id for the current session.
        /// Is called from the StackManager thread.
        /// </summary>
        public int SessionId
        {
            set
            {
                lock (_lock)
                {
                    // SessionId is separate from the ICA session id and has its own offset. It is
                    // pulsed only on a change.
                    if (value != _SessionId)
                    {
                        _SessionId = value;
                        Marshal.WriteInt32(_viewOfFile, SessionIdOffset.ToInt32(), value);

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }
        
        /// <summary>
        /// This returns the last id stored by SetIsIcaSessionRunning, whether or not a session is
        /// running. After a disconnect it still holds the id passed in that call.
        /// </summary>
        public int GetIcaSessionId()
        {
            return _icaSessionId;
        }

        /// <summary>
        /// Stores the resultant SDK state for the current session.
        /// Is called from the StackManager thread.
        /// </summary>
        public IcaStackStateEnum ResultantSdkState
        {
            set
            {
                bool isDisconnected = false;
                lock (_lock)
                {
                    if (value != _ResultantSdkState)
                    {
                        _ResultantSdkState = value;
                        Marshal.WriteInt32(_viewOfFile, ResultantSdkStateOffset.ToInt32(), (int) value);

                        _event.Set();
                        _event.Reset();

                        // The disconnect time is recorded only on a change into Disconnected. It
                        // is written after the lock is released, just as the connect time is in
                        // State.
                        isDisconnected = value == IcaStackStateEnum.Disconnected;
                    }
                }
                if (isDisconnected)
                {
                    SetDisconnectTime();
                }
            }
        }

        /// <summary>
        /// Stores the session startup state.
        /// Is called from the StackManager thread.
        /// </summary>
        public bool SessionLoggedOn
        {
            set
            {
                bool isLoggedOn = false;
                lock (_lock)
                {
                    if (value != _SessionLoggedOn)
                    {
                        _SessionLoggedOn = value;
                        Marshal.WriteInt32(_viewOfFile, SessionLoggedOnOffset.ToInt32(), Convert.ToInt32(value));

                        _event.Set();
                        _event.Reset();

                        // A logon time is recorded only on a change from false to true. Setting
                        // false never touches LogonTime.
                        isLoggedOn = value;
                    }
                }
                if (isLoggedOn)
                {
                    SetLogonTime();
                }
            }
        }
    }
}
