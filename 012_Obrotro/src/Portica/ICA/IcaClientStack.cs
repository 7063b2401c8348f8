/*
 * Handles the client side of an ICA stack opened on an IcaConnection: accepting the connection,
 * exchanging client data, fetching credentials and the monitor layout, and tearing the stack down.
 * Most calls wrap one Pica stack function, turn status 0 into true, log any other status, and log
 * then rethrow exceptions. Credentials come from a fixed-size buffer, or, when
 * config.IsAzureADSSOn is set, from a buffer sized by a prior size query. Native buffers are freed
 * in finally unless they were handed to ClientCredentials. Close retries the connection close,
 * disables stack I/O and then closes the base handle.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    internal class IcaClientStack : IcaStack
    {
        /// <summary>
        /// Returns null when IcaStack.Open yields a zero handle; no exception is raised for that
        /// case.
        /// </summary>
        public static IcaClientStack OpenStack(IcaConnection connection)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            IcaClientStack fret = null;
            IntPtr handle = IcaStack.Open(connection);
            if(handle != IntPtr.Zero)
            {
                fret = new IcaClientStack(handle, connection);
            }
            e.Exit();
            return fret;
        }

        protected IcaClientStack(IntPtr handle, IcaConnection connection)
            : base(handle, connection)
        {
        }

        public bool ConnectionAccept(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                uint status = Pica.StackConnectionAccept(Handle, ref config, ref endpoint, endpointLength);
                if(status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        /// <summary>
        /// Same call as the overload above, but the endpoint is the caller's own variable passed by
        /// reference, so any update Pica makes to it reaches the caller.
        /// </summary>
        public bool ConnectionAccept(WSCONFIGW config, ref ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                uint status = Pica.StackConnectionAccept(Handle, ref config, ref endpoint, endpointLength);
                if(status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        public bool ConnectionAcceptComplete()
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                uint status = Pica.StackConnectionAcceptComplete(Handle);
                if(status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("ConnectionAcceptComplete Status:{0}", status);
                }
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        public bool SetClientData(string name, string value)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                // No status from StackSetClientData is checked, so true means only that the call
                // did not throw.
                Pica.StackSetClientData(Handle, name, value);
                fret = true;
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        public void SetDiagnosticInfo()
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // Failures surface only as exceptions, which are logged and rethrown; there is no
                // return value.
                Pica.StackSetDiagnosticInfo(Handle);
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
        }

        public bool GetClientData(ref PICADDAPI_CONFIG config)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                uint status = Pica.StackGetClientData(Handle, ref config);
                if(status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        public bool GetWanScalerConfig(ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                uint status = Pica.StackGetWanScalerConfig(Handle, ref config);
                if (status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch (Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        public bool GetCredentials(out ClientCredentials credentials, PICADDAPI_CONFIG config)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // An empty ClientCredentials is assigned first, so callers get that object, not null,
            // when false is returned.
            credentials = new ClientCredentials();
            bool fret = false;

            uint status = 0;
            PICADDAPI_CREDENTIALS rawCredentials = new PICADDAPI_CREDENTIALS();

            try
            {
                if (!config.IsAzureADSSOn)
                {
                    // GetDefaultCredentials allocates a 528-byte native buffer that rawCredentials
                    // holds from here on, whether the fetch succeeds or fails.
                    status = this.GetDefaultCredentials(out rawCredentials, ref config);
                    if (status == 0)
                    {
                        e.Log(FunctionTraceLevel.Verbose, "Successfully retrieved Default Credentials with size: {0}", rawCredentials.PasswordSize);
                        credentials = new ClientCredentials(rawCredentials);

                        // Clear passwordData and passwordSize because the credentials is copied already and wil be cleaned up in ClientCredentials class
                        rawCredentials.PasswordData = IntPtr.Zero;
                        // With both fields zeroed, the finally check fails, so this method does
                        // not free the buffer handed to ClientCredentials.
                        rawCredentials.PasswordSize = 0;

                        fret = true;
                    }
                }
                else
                {
                    status = this.GetAADCredentials(out rawCredentials, ref config);
                    if (status == 0)
                    {
                        // The AAD path copies the bytes into a managed array instead, so the
                        // native buffer stays in rawCredentials and the finally block frees it.
                        byte[] byteCredentials = new byte[rawCredentials.PasswordSize];
                        Marshal.Copy(rawCredentials.PasswordData, byteCredentials, 0, (int)rawCredentials.PasswordSize);
                        credentials = new ClientCredentials(byteCredentials);
                        e.Log(FunctionTraceLevel.Verbose, "Successfully retrieved AAD Credentials with size: {0}", byteCredentials.Length);
                        fret = true;
                    }
                }
            }
            catch (Exception exception)
            {
                e.Except(exception);
                throw;
            }
            finally
            {
                // Frees whatever native buffer rawCredentials still holds: after a failed fetch on
                // either path, or after a successful AAD copy. This also runs before an exception
                // is rethrown.
                if (rawCredentials.PasswordData != IntPtr.Zero && rawCredentials.PasswordSize > 0)
                {
                    Marshal.FreeHGlobal(rawCredentials.PasswordData);
                }
            }

            if (status != 0)
            {
                // Logging depends only on status, so an AAD size of zero shows up here as
                // INVALID_DATA.
                e.Log(FunctionTraceLevel.Error, "Failed to retrieve credentials from PICADDAPI with status: {0}", status);
            }
            else
            {
                e.Log(FunctionTraceLevel.Verbose, "Succeeded to retrieve credentials form PICADDAPI");
            }
            e.Exit();

            return fret;
        }

        protected uint GetDefaultCredentials(out PICADDAPI_CREDENTIALS credentials, ref PICADDAPI_CONFIG config)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            credentials = new PICADDAPI_CREDENTIALS();

            // Allocate buffer
            // Size 528 is fixed for default credentials
            credentials.PasswordSize = 528;
            // The default path never queries a size; the buffer is always 528 bytes, and the
            // caller owns it from here on.
            credentials.PasswordData = Marshal.AllocHGlobal((int)credentials.PasswordSize);

            // A nonzero status is returned with the buffer still attached to credentials, and
            // GetCredentials then frees it.
            uint status = Pica.StackGetCredentials(this.Handle, ref credentials, ref config);
            if (status != 0)
            {
                e.Log(FunctionTraceLevel.Error, "Pica.StackGetCredentials failed with status: {0}", status);
            }

            e.Exit();
            return status;
        }

        protected uint GetAADCredentials(out PICADDAPI_CREDENTIALS credentials, ref PICADDAPI_CONFIG config)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            credentials = new PICADDAPI_CREDENTIALS();
            uint size = 0;
            // Two-step fetch: Pica first reports the size, then exactly that much is allocated and
            // filled by StackGetCredentials2.
            uint status = Pica.StackGetCredentialsSize(this.Handle, ref size);
            if (status == 0 && size > 0)
            {
                // Allocate buffer with correct size
                credentials.PasswordSize = size;
                credentials.PasswordData = Marshal.AllocHGlobal((int)credentials.PasswordSize);

                status = Pica.StackGetCredentials2(this.Handle, ref credentials, ref config);
                if (status != 0)
                {
                    e.Log(FunctionTraceLevel.Error, "Pica.StackGetCredentials2 failed with status: {0}", status);
                }
            }
            else if (status == 0 && size == 0)
            {
                e.Log(FunctionTraceLevel.Error, "Pica.StackGetCredentialsSize returned credentials of size zero => return status: ERROR_CODE.INVALID_DATA");
                // A zero size with a success status becomes INVALID_DATA, so the caller sees a
                // failure and no buffer is allocated.
                status = (uint)ERROR_CODE.INVALID_DATA;
            }
            else
            {
                e.Log(FunctionTraceLevel.Error, "Pica.StackGetCredentialsSize failed with status: {0}", status);
            }

            e.Exit();
            return status;
        }

        public bool DisableGraphics()
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            try
            {
                // Do IOCTL to pica
                uint bytes = 0;
                IntPtr inBuff = IntPtr.Zero;
                IntPtr outBuff = IntPtr.Zero;
                // An IOCTL with no input or output buffer; only the status is checked.
                uint status = this.HandleIOControl(this.Handle, (uint)Ioctl.IOCTL.ICA_VIDEO_ICA_DISABLE_GRAPHICS, inBuff, 0, outBuff, 0, out bytes);

                if (status == 0)
                {
                    fret = true;
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch (Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        protected override void Close(IntPtr handle)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Only OPERATION_IN_PROGRESS repeats, with at most five attempts in all and a 1-second
            // sleep after each failed one. For example, five in-progress results mean about 5 s of
            // waiting. Any other nonzero status is logged, slept on once and not retried.
            uint retryCount = 0;
            uint status;
            do
            {
                status = Pica.StackConnectionClose(handle);
                if (status != 0)
                {
                    e.Log(FunctionTraceLevel.Error, "StackConnectionClose Status:{0}, {1}", status, ++retryCount);
                    System.Threading.Thread.Sleep(1000);
                }
            } while (status == (uint)Pica.ERROR_CODE.OPERATION_IN_PROGRESS && retryCount < 5);

            uint bytes = 0;
            IntPtr inBuff = IntPtr.Zero;
            IntPtr outBuff = IntPtr.Zero;
            // Stack I/O is disabled whatever the close result was, and before the base handle is
            // closed.
            status = this.HandleIOControl(this.Handle, (uint)Ioctl.IOCTL.ICA_STACK_DISABLE_IO, inBuff, 0, outBuff, 0, out bytes);

            if (status != 0)
            {
                e.Log(FunctionTraceLevel.Error, "ICA_STACK_DISABLE_IO failed. Status:{0}", status);
            }

            // base.Close runs last, so the handle is still valid for the calls above.
            base.Close(handle);
            e.Exit();
        }

        /// <summary>
        /// Gets the ClientMonitor layout information from Stack.
        /// This call needs to be done twice. First to get the required size from PICA and second to allocate the buffer and get the monitor layout info
        /// </summary>
        internal bool GetClientMonitorLayout(ref ICA_TW_MONITOR_LAYOUT_INFO clientMonLayout)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool fret = false;
            // The ref argument is replaced by a fresh struct, so whatever the caller passed in is
            // discarded; cbHdrSize is set to 8 before any data is read.
            clientMonLayout = new ICA_TW_MONITOR_LAYOUT_INFO();
            clientMonLayout.cbHdrSize = 8;

            IntPtr monitorLayout = IntPtr.Zero;
            try
            {
                // First call to get required size
                uint reqSize = 0;
                // The first call passes no buffer and must report BUFFER_TOO_SMALL with reqSize
                // filled in. Any other status, SUCCESS included, ends with false.
                uint status = Pica.StackGetClientMonitorLayout(this.Handle, IntPtr.Zero, ref reqSize);
                if (status == (uint)ERROR_CODE.BUFFER_TOO_SMALL)
                {
                    // Allocate the required size and get the monitor layout
                    if (reqSize > 0)
                    {
                        monitorLayout = Marshal.AllocHGlobal((int)reqSize);
                        status = Pica.StackGetClientMonitorLayout(this.Handle, monitorLayout, ref reqSize);
                        if (status == (uint)ERROR_CODE.SUCCESS)
                        {
                            // The layout is read from the native buffer, and the finally block
                            // frees that buffer right after, on every path.
                            clientMonLayout.FromPtr(monitorLayout);
                            fret = true;
                        }
                        else
                        {
                            e.Log("StackGetClientMonitorLayout (inner) Failed Status:{0}", status);
                        }
                    }
                    else
                    {
                        e.Log("Failed: Required size is 0");
                    }
                }
                else
                {
                    e.Log("StackGetClientMonitorLayout (outer) Failed Status:{0}", status);
                }
            }
            catch (Exception exception)
            {
                e.Except(exception);
                throw;
            }
            finally
            {
                if (monitorLayout != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(monitorLayout);
                }
            }

            e.Exit();
            return fret;
        }
    }
}
