/*
 * Drives two kernel filter devices, one for the mouse and one for the keyboard. It sends them
 * control codes that hand input to a remote session or back to local control, switch Ctrl+Alt+Del
 * filtering, toggle a registry-driven anti-keylogger mode and add or remove per-scancode key
 * filters. The constructor builds both Driver objects and registers an exit handler. Initialize
 * must succeed before SessionStart or the SetXToRemote methods, because those reset the attach
 * events it creates. Each operation opens its device, sends its request and closes it again, so no
 * device handle stays open between calls.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    class KVMControl
    {
        // Registry key where data will be read.
        const string REGISTRY_KEYNAME = @"Software\Obrotro\SupportAntikeylogger";
        /// <summary>
        /// Value under REGISTRY_KEYNAME read by SupportAntikeylogger; a nonzero integer selects the
        /// enable request, while zero or a missing value selects the disable request.
        /// </summary>
        const string REGISTRY_ENTRY_NAME = "enable";

        /// <summary>
        /// Win32 device paths in the \\.\ namespace that Driver opens; every open/close pair in
        /// this class targets one of these two paths.
        /// </summary>
        const string MOUSE_NAME_STRING = @"\\.\PicaMouseFilter";
        const string KEYBOARD_NAME_STRING = @"\\.\PicaKeyboardFilter";

        /// <summary>
        /// The Global\ prefix puts the names in the global namespace, so processes in other
        /// sessions open the same events; both are created manual-reset and are cleared when input
        /// is handed to the remote side.
        /// </summary>
        public const string KeyboardAttachedEvent = @"Global\PicaKeyboardAttachedEvent";
        public const string MouseAttachedEvent = @"Global\PicaMouseAttachedEvent";

        /// <summary>
        /// These combine in the Windows CTL_CODE layout: device type in bits 16 and up, function
        /// number shifted left by 2, and the access and transfer-method bits left at zero.
        /// </summary>
        const uint FILE_DEVICE_UNKNOWN               = 0x22;
        const uint MOUSE_FILTER_BASE                 = 0x100;
        const uint KEYBOARD_FILTER_BASE              = 0x200;

        public const string SAS_EVENT_NAME = @"Global\PicaSASEvent";

        /// <summary>
        /// IOCTL control operations used by the PICA KVm drivers
        /// </summary>
        enum IOCTL : uint
        {
            // Mouse filter requests
            PICA_DISABLE_MOUSE                  = (FILE_DEVICE_UNKNOWN << 16) | (MOUSE_FILTER_BASE << 2), 
            /// <summary>
            /// PICA_DISABLE_MOUSE is (0x22 &lt;&lt; 16) | (0x100 &lt;&lt; 2) = 0x220000 | 0x400 =
            /// 0x220400, so this code is 0x220404; keyboard codes start at function 0x200, giving
            /// 0x220800.
            /// </summary>
            PICA_ENABLE_MOUSE                   = (FILE_DEVICE_UNKNOWN << 16) | ((MOUSE_FILTER_BASE + 1) << 2),

            // Keyboard filter requests
            PICA_DISABLE_KEYBOARD               = (FILE_DEVICE_UNKNOWN << 16) | (KEYBOARD_FILTER_BASE << 2), 
            PICA_ENABLE_KEYBOARD                = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 1) << 2), 
            PICA_OPEN_EVENT                     = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 2) << 2), 
            PICA_DISABLE_CTRL_ALT_DEL_FILTERING = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 3) << 2),
            PICA_ENABLE_CTRL_ALT_DEL_FILTERING  = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 4) << 2),
            PICA_ENABLE_SUPPORT_ANTIKEYLOGGER   = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 5) << 2),
            PICA_DISABLE_SUPPORT_ANTIKEYLOGGER  = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 6) << 2),

            // Keyboard scancode filtering controls
            PICA_KEY_FILTERS_ENABLE             = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 7) << 2),
            PICA_KEY_FILTERS_DISABLE            = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 8) << 2),
            PICA_KEY_FILTERS_RESET              = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 9) << 2),
            PICA_KEY_FILTER_ADD                 = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 10) << 2),
            /// <summary>
            /// Function 0x200 + 11 = 0x20B gives 0x22082C; ADD and REMOVE are sent with a
            /// KeyFilterData input buffer, while the other codes are sent with no buffers at all.
            /// </summary>
            PICA_KEY_FILTER_REMOVE              = (FILE_DEVICE_UNKNOWN << 16) | ((KEYBOARD_FILTER_BASE + 11) << 2)
        }

        /// <summary>
        /// Valid make code values for specifying keyboard filter scan codes.
        /// </summary>
        public enum ScanCodes : ushort
        {
            /// <summary>
            /// Only Esc is defined; EnableKeyFilter and DisableKeyFilter take a raw ushort, so make
            /// codes outside this enum can still be passed.
            /// </summary>
            Esc = 1
        };

        /// <summary>
        /// Sequential layout with a single UInt16 marshals to a 2-byte buffer; Esc becomes the
        /// bytes 01 00 on little-endian hardware.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct KeyFilterData
        {
            public UInt16 MakeCode;
        }
        
        /// <summary>
        /// Created once in the constructor and opened only for the span of each request; Close
        /// disposes them and sets them to null.
        /// </summary>
        Driver _mouse;
        Driver _keyboard;
        /// <summary>
        /// Auto-reset, so each Set releases one waiter and the event then clears itself.
        /// </summary>
        EventWaitHandle _SASEvent;
        /// <summary>
        /// Manual-reset: once set, they stay signalled until SetMouseToRemote or
        /// SetKeyboardToRemote resets them.
        /// </summary>
        EventWaitHandle _mouseAttachedEvent;
        EventWaitHandle _keyboardAttachedEvent;

        public KVMControl()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // register KVM handler to stop kvm
            Singleton<ExitHandlers>.Instance.Register(KVMControlHandler);

            // Open drivers        
            _mouse = new Driver("Mouse", MOUSE_NAME_STRING);
            _keyboard = new Driver("Keyboard", KEYBOARD_NAME_STRING);

            ft.Exit();
        }


        /// <summary>
        /// Builds one ACL granting full control to LocalSystem and LocalService, then creates or
        /// opens the three named events in order and stops at the first failure. On failure Close
        /// runs, which also disposes both drivers, nulls their fields and unregisters the exit
        /// handler. The ACL only takes effect for an event that is newly created; an event that
        /// already exists keeps its own security.
        /// </summary>
        public bool Initialize()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bResult = false;

            SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier serviceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

            EventWaitHandleSecurity ewhSecurity = new EventWaitHandleSecurity();
            ewhSecurity.AddAccessRule(new EventWaitHandleAccessRule(systemSid, EventWaitHandleRights.FullControl, AccessControlType.Allow));

            ewhSecurity.AddAccessRule(
                new EventWaitHandleAccessRule(serviceSid,
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));

            bool created = false;

            // Open and synchronize our SAS event
            bResult = CreateEvent(ref _SASEvent, false, EventResetMode.AutoReset, SAS_EVENT_NAME, ewhSecurity, out created);

            // Open our client attach synchronization events
            if (bResult)
            {
                bResult = CreateEvent(ref _mouseAttachedEvent, false, EventResetMode.ManualReset, KVMControl.MouseAttachedEvent, ewhSecurity, out created);
                // created is false when another process had already made the event, which the log
                // reports as opened existing.
                ft.Log("Mouse attach event setup, success={0}, opened existing={1}", bResult, created == false);
            }
            if (bResult)
            {
                bResult = CreateEvent(ref _keyboardAttachedEvent, false, EventResetMode.ManualReset, KVMControl.KeyboardAttachedEvent, ewhSecurity, out created);
                ft.Log("Keyboard attach event setup, success={0}, opened existing={1}", bResult, created == false);
            }

            // cleanup if unsuccessful
            if (bResult == false)
            {
                Close();
            }

            ft.Exit("Return:{0}", bResult);

            return bResult;
        }

        /// <summary>
        /// Wraps the EventWaitHandle constructor that creates or opens a named event with an ACL,
        /// and turns the listed exceptions into a logged false result. If the constructor throws,
        /// the assignment is skipped, so handle keeps its previous value and created stays false.
        /// Exception types not listed here propagate to the caller.
        /// </summary>
        static bool CreateEvent(ref EventWaitHandle handle, bool bSignalled, EventResetMode mode, string name, EventWaitHandleSecurity security, out bool created)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Warning, "Event:{0}, Rights:{1}, Mode:{2}",
                name, security.GetSecurityDescriptorSddlForm(AccessControlSections.Access), mode);
            bool result = false;
            created = false;

            try
            {
                handle = new EventWaitHandle(bSignalled, mode, name, out created, security);
                result = true;
            }
            catch (NotSupportedException nse)
            {
                ft.Except(nse);
            }
            catch (ArgumentOutOfRangeException aore)
            {
                ft.Except(aore);
            }
            catch (ArgumentNullException ane)
            {
                ft.Except(ane);
            }
            catch (ArgumentException ae)
            {
                // Placed after ArgumentOutOfRangeException and ArgumentNullException, which derive
                // from it; catching it first would make those handlers unreachable and the code
                // would not compile.
                ft.Except(ae);
            }
            catch (System.IO.IOException ioe)
            {
                ft.Except(ioe);
            }
            catch (UnauthorizedAccessException uae)
            {
                ft.Except(uae);
            }
            catch (WaitHandleCannotBeOpenedException whcboe)
            {
                ft.Except(whcboe);
            }

            ft.Exit("Result={0}", result);
            return result;
        }

        /// <summary>
        /// Each member is released only if non-null and is then nulled, so a second call, or a call
        /// after a partial Initialize, skips whatever is already gone.
        /// </summary>
        public void Close()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_SASEvent != null)
            {
                _SASEvent.Close();
                _SASEvent = null;
            }

            if (_keyboard != null)
            {
                _keyboard.Dispose();
                _keyboard = null;
            }

            if (_mouse != null)
            {
                _mouse.Dispose();
                _mouse = null;
            }

            if (_mouseAttachedEvent != null)
            {
                _mouseAttachedEvent.Close();
                _mouseAttachedEvent = null;
            }

            if (_keyboardAttachedEvent != null)
            {
                _keyboardAttachedEvent.Close();
                _keyboardAttachedEvent = null;
            }

            // Runs on every call, so once Close has run, no exit triggers SessionEnd through this
            // object.
            Singleton<ExitHandlers>.Instance.Unregister(KVMControlHandler);                       

            ft.Exit();
        }

        /// <summary>
        /// Restore control of the KVM if in a bad state. This should be called when a 
        /// session start occurs.
        /// </summary>
        public void SessionStart()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Keyboard goes first; each call resets its own attach event and opens and closes its
            // own filter, so failing to open one does not stop the other.
            SetKeyboardToRemote();
            SetMouseToRemote();

            ft.Exit();
        }


        /// <summary>
        /// Reads the registry value before opening the keyboard filter, then sends exactly one of
        /// the enable or disable requests. A missing value is treated like zero, so disable is the
        /// default, and a value of 1 sends PICA_ENABLE_SUPPORT_ANTIKEYLOGGER. The filter is closed
        /// again before returning, so a caller that opens it afterwards does not nest opens.
        /// </summary>
        public void SupportAntikeylogger()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log("SupportAntikeylogger enter.");
            Object regValue = RegistryUtilities.GetRegValue(REGISTRY_KEYNAME, REGISTRY_ENTRY_NAME);

            if (_keyboard.Open())
            {
                if (regValue != null)
                {
                    ft.Log("Value of enable is {0} and type is {1}", (Int32)(regValue),regValue.GetType().Name);
                    // Any nonzero value, such as 1 or -1, enables the mode; only 0 disables it.
                    if (((Int32)(regValue)) != 0)
                    {
                        ft.Log("Send enabling ioctl here");
                        DriverControl(_keyboard, KVMControl.IOCTL.PICA_ENABLE_SUPPORT_ANTIKEYLOGGER);
                    }
                    else
                    {
                        ft.Log("Send disabling ioctl here");
                        DriverControl(_keyboard, KVMControl.IOCTL.PICA_DISABLE_SUPPORT_ANTIKEYLOGGER);
                    }
                }
                else
                { 
                        ft.Log("By default turn off Anti-keylogger support");
                        DriverControl(_keyboard, KVMControl.IOCTL.PICA_DISABLE_SUPPORT_ANTIKEYLOGGER);
                }

                _keyboard.Close();
            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }
            ft.Exit();
        }

        public void SetKeyboardToRemote()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Relies on Initialize having created this event; resetting it first makes waiters
            // block until it is set again.
            _keyboardAttachedEvent.Reset();
             // Runs with its own open and close of the keyboard filter before this method opens
             // the filter again below.
             SupportAntikeylogger();
            if (_keyboard.Open())
            {
                // A failure here is only logged; the disable request below is still sent.
                if (!DriverControl(_keyboard, KVMControl.IOCTL.PICA_OPEN_EVENT))
                {
                    ft.Log("Unable to notify keyboard filter of the available SAS event.");
                }

                // Counterpart of the PICA_ENABLE_KEYBOARD request that SessionEnd sends to restore
                // local control; its result is not checked.
                DriverControl(_keyboard, KVMControl.IOCTL.PICA_DISABLE_KEYBOARD);
                _keyboard.Close();
            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }

            ft.Exit();
        }

        public void SetMouseToRemote()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Relies on Initialize having created this event; unlike the keyboard path, an open
            // failure below is logged only as a warning.
            _mouseAttachedEvent.Reset();

            if (_mouse.Open())
            {
                DriverControl(_mouse, KVMControl.IOCTL.PICA_DISABLE_MOUSE);
                _mouse.Close();
            }
            else
            {
                ft.Log(FunctionTraceLevel.Warning, "Unable to open mouse filter!");
            }

            ft.Exit();
        }


        /// <summary>
        /// Sends PICA_ENABLE_KEYBOARD and PICA_ENABLE_MOUSE independently and logs each failed
        /// request; a filter that cannot be opened is skipped without a log entry.
        /// KVMControlHandler also runs this method on exit. It uses _keyboard and _mouse without
        /// null checks, so it expects Close not to have run.
        /// </summary>
        public void SessionEnd()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Restore keyboard to local control            
            if (_keyboard.Open())
            {
                if (!DriverControl(_keyboard, KVMControl.IOCTL.PICA_ENABLE_KEYBOARD))
                {
                    ft.Log(FunctionTraceLevel.Error, "Unable to set keyboard back to local control!");
                }

                _keyboard.Close();
            }

            // Restore mouse to local control           
            if (_mouse.Open())
            {
                if (!DriverControl(_mouse, KVMControl.IOCTL.PICA_ENABLE_MOUSE))
                {
                    ft.Log(FunctionTraceLevel.Error, "Unable to set mouse back to local control!");
                }

                _mouse.Close();
            }

            ft.Exit();
        }

        /// <summary>
        /// Sends the request whenever the keyboard filter opens; this method makes no check of
        /// whether the keyboard is currently remote.
        /// </summary>
        public void DisableSasFilteringIfKeyboardRemote()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_keyboard.Open())
                {
                    DriverControl(_keyboard, KVMControl.IOCTL.PICA_DISABLE_CTRL_ALT_DEL_FILTERING);
                    _keyboard.Close();
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
                }
            ft.Exit();

        }

        /// <summary>
        /// Same pattern as the disable method, sending the enable request whenever the filter
        /// opens.
        /// </summary>
        public void EnableSasFilteringIfKeyboardRemote()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (_keyboard.Open())
            {
                DriverControl(_keyboard, KVMControl.IOCTL.PICA_ENABLE_CTRL_ALT_DEL_FILTERING);
                _keyboard.Close();
            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }
            ft.Exit();

        }
    
        /// <summary>
        /// Sends a control code with no buffers: input and output pointers are IntPtr.Zero with
        /// zero sizes, and no overlapped structure is passed. Returns false for a null driver and
        /// otherwise the DeviceIoControl result; the returned byte count is discarded.
        /// </summary>
        private bool DriverControl(Driver driver, KVMControl.IOCTL code)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bResult = false;

            if (driver != null)
            {
                ft.Log("Driver:{0} Code:{1}", driver.Name, code);
                uint returned = 0;
                bResult = driver.DeviceIoControl((uint)code, IntPtr.Zero, 0, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
            }

            ft.Exit();

            return bResult;
        }

        /// <summary>
        /// Exit-handler callback registered by the constructor; it ignores the exception it is
        /// given and restores local control through SessionEnd.
        /// </summary>
        private void KVMControlHandler(Exception exception)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionEnd();

            ft.Exit();
        }

		/// <summary>
		/// Copies a KeyFilterData holding makeCode into an unmanaged buffer and passes it as the
		/// input of PICA_KEY_FILTER_ADD; makeCode 1 (Esc) sends a 2-byte buffer. Unlike the other
		/// methods it checks _keyboard for null, so after Close it does nothing. The result of the
		/// request is not checked.
		/// </summary>
		public void EnableKeyFilter(ushort makeCode){
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			ft.Log("makeCode={0}", makeCode);
			if (_keyboard != null && _keyboard.Open())
			{
				uint returned = 0;
				KeyFilterData keyFilterData;
				keyFilterData.MakeCode = makeCode;
				// The using block frees the unmanaged buffer right after the request, before the
				// device is closed.
				using (UnmanagedBuffer buf = UnmanagedBuffer.AllocCopy(keyFilterData, MethodBase.GetCurrentMethod()))
				{
					_keyboard.DeviceIoControl((uint)IOCTL.PICA_KEY_FILTER_ADD, buf.Address, buf.Size, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
				}
				_keyboard.Close();
			}
		}

		/// <summary>
		/// Mirror of EnableKeyFilter that sends PICA_KEY_FILTER_REMOVE with the same 2-byte buffer
		/// layout.
		/// </summary>
		public void DisableKeyFilter(UInt16 makeCode){
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			ft.Log("makeCode={0}", makeCode);
			if (_keyboard != null && _keyboard.Open())
			{
				uint returned = 0;
				KeyFilterData keyFilterData;
				keyFilterData.MakeCode = makeCode;
				using (UnmanagedBuffer buf = UnmanagedBuffer.AllocCopy(keyFilterData, MethodBase.GetCurrentMethod()))
				{
					_keyboard.DeviceIoControl((uint)IOCTL.PICA_KEY_FILTER_REMOVE, buf.Address, buf.Size, IntPtr.Zero, 0, ref returned, IntPtr.Zero);
				}
				_keyboard.Close();
			}
		}

	}
}
