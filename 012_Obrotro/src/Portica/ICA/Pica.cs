/*
 * Exposes native connection, stack, channel and cookie functions to managed code, declaring each
 * function twice: once against Picaddapi.dll and once against Picaddapi64.dll, with the same entry
 * point. Each wrapper without a bitness suffix checks Is64BitProcess on every call and forwards
 * its arguments unchanged to the matching import. It then returns the native uint status as it
 * comes back, so no wrapper throws on a failed status or interprets it. Handles travel as plain
 * IntPtr values: OpenConnection yields a connection handle, and OpenStack and OpenChannel take it
 * to yield stack and channel handles that the remaining calls act on. The class keeps no state,
 * and the caller owns every handle and every unmanaged buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    static class Pica
    {
        #region Internal Data Types

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this is true only for
        /// 64-bit. It is re-read on every call, but a process's bitness never changes, so every
        /// wrapper picks the same library for the whole life of the process.
        /// </summary>
        public static bool Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }

        /// <summary>
        /// Win32 statuses of the stack calls that callers test by name.
        /// </summary>
        public enum ERROR_CODE : uint
        {
            /// <summary>
            /// Statuses come back as plain uint, so a caller compares them after a cast, for
            /// example status == (uint)ERROR_CODE.OPERATION_IN_PROGRESS. Only this one value has a
            /// name here, and any other status has to be compared as a number.
            /// </summary>
            OPERATION_IN_PROGRESS = 329
        }

        #endregion

        #region PICADD Functions

        //
        // PICADD Functions
        //
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenConnection")]
        public static extern uint OpenConnection32Bit(out IntPtr hConnection,
                                        ConnectionType connectType);
        /// <summary>
        /// P/Invoke loads a library only on the first call into one of its imports. As long as
        /// callers use the unsuffixed wrappers, the library of the wrong bitness is never loaded.
        /// Calling a suffixed import of the other bitness directly fails with
        /// BadImageFormatException.
        /// </summary>
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAOpenConnection")]
        public static extern uint OpenConnection64Bit(out IntPtr hConnection,
                                        ConnectionType connectType);
        /// <summary>
        /// On success the connection handle arrives through hConnection. It is the root handle that
        /// OpenStack and OpenChannel take, so it has to be opened before either of them, and it is
        /// the handle later passed to CloseConnection.
        /// </summary>
        public static uint OpenConnection(out IntPtr hConnection,
                                        ConnectionType connectType)
        {
            // Example: in a 64-bit process IntPtr.Size is 8, so this branch calls
            // PICAOpenConnection in Picaddapi64.dll. In a 32-bit process the size is 4 and the
            // same export in Picaddapi.dll runs instead.
            if (Is64BitProcess)
            {
                return OpenConnection64Bit(out hConnection, connectType);
            }
            else
            {
                return OpenConnection32Bit(out hConnection, connectType);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseConnection")]
        public static extern uint CloseConnection32Bit(IntPtr hConnection);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICACloseConnection")]
        public static extern uint CloseConnection64Bit(IntPtr hConnection);
        /// <summary>
        /// The handle is passed by value, so the caller's variable keeps its old value after the
        /// close. Any later use of it depends on the caller clearing it.
        /// </summary>
        public static uint CloseConnection(IntPtr hConnection)
        {
            if (Is64BitProcess)
            {
                return CloseConnection64Bit(hConnection);
            }
            else
            {
                return CloseConnection32Bit(hConnection);
            }
        }


        /// <summary>
        /// None of these imports sets SetLastError, so Marshal.GetLastWin32Error carries nothing
        /// about these calls. The returned uint is the only status there is.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLConnection")]
        public static extern uint IOCTLConnection32Bit(IntPtr hConnection,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAIOCTLConnection")]
        public static extern uint IOCTLConnection64Bit(IntPtr hConnection,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned);
        /// <summary>
        /// InBuffer and OutBuffer are raw pointers passed through untouched, so the caller
        /// allocates and frees that unmanaged memory (for instance with Marshal.AllocHGlobal). The
        /// sizes must be given in bytes and must match that memory, since nothing here can check
        /// them. BytesReturned then reports how many bytes the native side says it wrote to
        /// OutBuffer. Codes come from Ioctl.IOCTL, cast to uint.
        /// </summary>
        public static uint IOCTLConnection(IntPtr hConnection,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned)
        {
            if (Is64BitProcess)
            {
                return IOCTLConnection64Bit(
                                         hConnection,
                                         IoControlCode,
                                         InBuffer,
                                         InBufferSize,
                                         OutBuffer,
                                         OutBufferSize,
                                         out BytesReturned);
            }
            else
            {
                return IOCTLConnection32Bit(
                                         hConnection,
                                         IoControlCode,
                                         InBuffer,
                                         InBufferSize,
                                         OutBuffer,
                                         OutBufferSize,
                                         out BytesReturned);
            }
        }


        /// <summary>
        /// hStack is an out parameter, so whatever the caller's variable held before is replaced
        /// when the call returns.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenStack")]
        public static extern uint OpenStack32Bit(IntPtr hConnection,
                                        out IntPtr hStack);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAOpenStack")]
        public static extern uint OpenStack64Bit(IntPtr hConnection,
                                        out IntPtr hStack);
        /// <summary>
        /// Takes a connection handle from OpenConnection and yields a stack handle in hStack. That
        /// stack handle is what every Stack* call, IOCTLStack and CloseStack take.
        /// </summary>
        public static uint OpenStack(IntPtr hConnection,
                                        out IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                return OpenStack64Bit(hConnection, out hStack);
            }
            else
            {
                return OpenStack32Bit(hConnection, out hStack);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseStack")]
        public static extern uint CloseStack32Bit(IntPtr hStack);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICACloseStack")]
        public static extern uint CloseStack64Bit(IntPtr hStack);
        /// <summary>
        /// Releases a handle from OpenStack. As with the other close calls the status comes back
        /// unchecked, so a failed close shows up only in the returned value.
        /// </summary>
        public static uint CloseStack(IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                return CloseStack64Bit(hStack);
            }
            else
            {
                return CloseStack32Bit(hStack);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackTerminate")]
        public static extern uint StackTerminate32Bit(IntPtr hStack);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackTerminate")]
        public static extern uint StackTerminate64Bit(IntPtr hStack);
        /// <summary>
        /// Takes the same stack handle as CloseStack but is a separate export, so terminating the
        /// stack and closing its handle are two distinct calls.
        /// </summary>
        public static uint StackTerminate(IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                return StackTerminate64Bit(hStack);
            }
            else
            {
                return StackTerminate32Bit(hStack);
            }
        }


        /// <summary>
        /// This entry point is spelled PicaStackRendezvousRequest, not with the all-capitals PICA
        /// prefix used elsewhere. P/Invoke looks the export up by this string, so it must match the
        /// library's export exactly, case included.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PicaStackRendezvousRequest")]
        public static extern uint StackRendezvousRequest32Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         IntPtr Rendezvous,
                                         uint EndpointLength,
                                         out uint BufferLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PicaStackRendezvousRequest")]
        public static extern uint StackRendezvousRequest64Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         IntPtr Rendezvous,
                                         uint EndpointLength,
                                         out uint BufferLength);
        /// <summary>
        /// WSConfig is passed by ref, so the structure goes in and any change the native side makes
        /// comes back in the caller's variable. Rendezvous is a raw pointer to caller-owned memory
        /// whose length is given in EndpointLength, and BufferLength reports a length back.
        /// </summary>
        public static uint StackRendezvousRequest(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         IntPtr Rendezvous,
                                         uint EndpointLength,
                                         out uint BufferLength)
        {
            if (Is64BitProcess)
            {
                return StackRendezvousRequest64Bit(
                                         hStack,
                                         ref WSConfig,
                                         Rendezvous,
                                         EndpointLength,
                                         out BufferLength);
            }
            else
            {
                return StackRendezvousRequest32Bit(
                                         hStack,
                                         ref WSConfig,
                                         Rendezvous,
                                         EndpointLength,
                                         out BufferLength);
            }
        }

        /// <summary>
        /// Three native waits are declared: PICAStackConnectionWait and PICAStackConnectionWait1
        /// have identical parameter lists, while PICAStackConnectionWait2 takes only the endpoint.
        /// Each has its own 32-bit and 64-bit import.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait")]
        public static extern uint StackConnectionWait32Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionWait")]
        public static extern uint StackConnectionWait64Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        /// <summary>
        /// P/Invoke resolves an entry point only when that import is first called. If a library
        /// lacks this export, EntryPointNotFoundException is raised at that call, and the other
        /// imports still work.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait1")]
        public static extern uint StackConnectionWait132Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionWait1")]
        public static extern uint StackConnectionWait164Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        /// <summary>
        /// Unlike the other two waits, this form binds no WSCONFIGW or ICA_STACK_ADDRESS, so only
        /// the endpoint structure is marshaled.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionWait2")]
        public static extern uint StackConnectionWait232Bit(IntPtr hStack,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionWait2")]
        public static extern uint StackConnectionWait264Bit(IntPtr hStack,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength);
        /// <summary>
        /// Address and Endpoint are ref structures, so the native side can fill them in and the
        /// caller reads them after the call returns. EndpointLength goes in as a size and
        /// BufferLength comes back out.
        /// </summary>
        public static uint StackConnectionWait(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength)
        {
            if (Is64BitProcess)
            {
                return StackConnectionWait64Bit(
                                         hStack,
                                         ref WSConfig,
                                         ref Address,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
            else
            {
                return StackConnectionWait32Bit(
                                         hStack,
                                         ref WSConfig,
                                         ref Address,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
        }

        /// <summary>
        /// Identical to StackConnectionWait except for the entry point it reaches, so choosing
        /// between the two changes only which native function runs.
        /// </summary>
        public static uint StackConnectionWait1(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_STACK_ADDRESS Address,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength)
        {
            if (Is64BitProcess)
            {
                return StackConnectionWait164Bit(
                                         hStack,
                                         ref WSConfig,
                                         ref Address,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
            else
            {
                return StackConnectionWait132Bit(
                                         hStack,
                                         ref WSConfig,
                                         ref Address,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
        }

        /// <summary>
        /// Takes only the endpoint buffer and its length, so a caller using this form never builds
        /// a WSCONFIGW or an ICA_STACK_ADDRESS.
        /// </summary>
        public static uint StackConnectionWait2(IntPtr hStack,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength,
                                         out uint BufferLength)
        {
            if (Is64BitProcess)
            {
                return StackConnectionWait264Bit(
                                         hStack,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
            else
            {
                return StackConnectionWait232Bit(
                                         hStack,
                                         ref Endpoint,
                                         EndpointLength,
                                         out BufferLength);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionAccept")]
        public static extern uint StackConnectionAccept32Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionAccept")]
        public static extern uint StackConnectionAccept64Bit(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength);
        /// <summary>
        /// Uses the same WSCONFIGW and ICA_ENDPOINT types as the wait calls. Both travel by ref, so
        /// the native side sees the caller's current contents and can write back into them.
        /// </summary>
        public static uint StackConnectionAccept(IntPtr hStack,
                                         ref WSCONFIGW WSConfig,
                                         ref ICA_ENDPOINT Endpoint,
                                         uint EndpointLength)
        {
            if (Is64BitProcess)
            {
                return StackConnectionAccept64Bit(hStack, ref WSConfig, ref Endpoint, EndpointLength);
            }
            else
            {
                return StackConnectionAccept32Bit(hStack, ref WSConfig, ref Endpoint, EndpointLength);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionAcceptComplete")]
        public static extern uint StackConnectionAcceptComplete32Bit(IntPtr hStack);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionAcceptComplete")]
        public static extern uint StackConnectionAcceptComplete64Bit(IntPtr hStack);
        /// <summary>
        /// Takes only the stack handle and is a separate export from StackConnectionAccept, so
        /// accepting and completing the accept are made as two calls.
        /// </summary>
        public static uint StackConnectionAcceptComplete(IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                return StackConnectionAcceptComplete64Bit(hStack);
            }
            else
            {
                return StackConnectionAcceptComplete32Bit(hStack);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackConnectionClose")]
        public static extern uint StackConnectionClose32Bit(IntPtr hStack);
		[DllImport("Picaddapi64.dll", EntryPoint = "PICAStackConnectionClose")]
        public static extern uint StackConnectionClose64Bit(IntPtr hStack);
        /// <summary>
        /// Acts on the stack handle, not the connection handle, and is a different export from both
        /// CloseStack and CloseConnection.
        /// </summary>
        public static uint StackConnectionClose(IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                return StackConnectionClose64Bit(hStack);
            }
            else
            {
                return StackConnectionClose32Bit(hStack);
            }
        }


        /// <summary>
        /// Neither import sets a CallingConvention, so the DllImport default (Winapi, which is
        /// stdcall on 32-bit Windows) applies, and each native export must use it.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLStack")]
        public static extern uint IOCTLStack32Bit(IntPtr hStack,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAIOCTLStack")]
        public static extern uint IOCTLStack64Bit(IntPtr hStack,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned);
        /// <summary>
        /// Same contract as IOCTLConnection but addressed to a stack handle. The code travels as a
        /// bare uint, so nothing here checks that it is meant for a stack rather than a connection
        /// or a channel.
        /// </summary>
        public static uint IOCTLStack(IntPtr hStack,
                                         uint IoControlCode,
                                         IntPtr InBuffer,
                                         uint InBufferSize,
                                         IntPtr OutBuffer,
                                         uint OutBufferSize,
                                         out uint BytesReturned)
        {
            if (Is64BitProcess)
            {
                return IOCTLStack64Bit(hStack,
                                        IoControlCode,
                                        InBuffer,
                                        InBufferSize,
                                        OutBuffer,
                                        OutBufferSize,
                                        out BytesReturned);
            }
            else
            {
                return IOCTLStack32Bit(hStack,
                                        IoControlCode,
                                        InBuffer,
                                        InBufferSize,
                                        OutBuffer,
                                        OutBufferSize,
                                        out BytesReturned);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackQueryState")]
        public static extern uint StackQueryState32Bit(IntPtr hStack,
                                         ref ICA_STACK_STATE_HEADER StackState,
                                         uint BufferLength,
                                         out uint StateLength);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackQueryState")]
        public static extern uint StackQueryState64Bit(IntPtr hStack,
                                         ref ICA_STACK_STATE_HEADER StackState,
                                         uint BufferLength,
                                         out uint StateLength);
        /// <summary>
        /// StackState is a ref header and BufferLength states its size separately. Only the
        /// marshaled size of ICA_STACK_STATE_HEADER is behind that reference, so the length passed
        /// must not exceed it. StateLength reports the length of the state that comes back.
        /// </summary>
        public static uint StackQueryState(IntPtr hStack,
                                         ref ICA_STACK_STATE_HEADER StackState,
                                         uint BufferLength,
                                         out uint StateLength)
        {
            if (Is64BitProcess)
            {
                return StackQueryState64Bit(
                                         hStack,
                                         ref StackState,
                                         BufferLength,
                                         out StateLength);
            }
            else
            {
                return StackQueryState32Bit(
                                         hStack,
                                         ref StackState,
                                         BufferLength,
                                         out StateLength);
            }
        }


        /// <summary>
        /// The LPStr and LPWStr attributes sit on the imports, which is where the marshaler applies
        /// them; the wrapper below passes ordinary managed strings.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackSetClientData")]
        public static extern uint StackSetClientData32Bit(
            IntPtr   hStack,
            [MarshalAs(UnmanagedType.LPStr)]
            string   name,
            [MarshalAs(UnmanagedType.LPWStr)]
            string   value);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackSetClientData")]
        public static extern uint StackSetClientData64Bit(
            IntPtr hStack,
            [MarshalAs(UnmanagedType.LPStr)]
            string name,
            [MarshalAs(UnmanagedType.LPWStr)]
            string value);
        /// <summary>
        /// The name is marshaled as an ANSI string and the value as a UTF-16 string. Characters
        /// outside the system ANSI code page cannot be carried in the name but can be in the value.
        /// A null string reaches native code as a null pointer, and the marshaler's native copies
        /// last only for the duration of the call.
        /// </summary>
        public static uint StackSetClientData(
            IntPtr hStack,
            string name,
            string value)
        {
            if (Is64BitProcess)
            {
                return StackSetClientData64Bit(hStack, name, value);
            }
            else
            {
                return StackSetClientData32Bit(hStack, name, value);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackSetDiagnosticInfo")]
        public static extern void StackSetDiagnosticInfo32Bit(IntPtr hStack);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackSetDiagnosticInfo")]
        public static extern void StackSetDiagnosticInfo64Bit(IntPtr hStack);
        /// <summary>
        /// Returns void, unlike the other wrappers, so the caller gets no status and cannot tell
        /// from here whether the call succeeded.
        /// </summary>
        public static void StackSetDiagnosticInfo(IntPtr hStack)
        {
            if (Is64BitProcess)
            {
                StackSetDiagnosticInfo64Bit(hStack);
            }
            else
            {
                StackSetDiagnosticInfo32Bit(hStack);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetClientData")]
        public static extern uint StackGetClientData32Bit(IntPtr hStack,
                                                          ref PICADDAPI_CONFIG config);

        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetClientData")]
        public static extern uint StackGetClientData64Bit(IntPtr hStack,
                                                          ref PICADDAPI_CONFIG config);

        /// <summary>
        /// config goes in by ref and is filled or updated by the native side. The same
        /// PICADDAPI_CONFIG type is also passed to the credential calls below.
        /// </summary>
        public static uint  StackGetClientData(IntPtr hStack, ref PICADDAPI_CONFIG config)
        {
            if (Is64BitProcess)
            {
                return StackGetClientData64Bit(hStack, ref config);
            }
            else
            {
                return StackGetClientData32Bit(hStack, ref config);
            }

        }

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetWanScalerConfig")]
        public static extern uint StackGetWanScalerConfig32Bit(IntPtr hStack,
                                                          ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config);

        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetWanScalerConfig")]
        public static extern uint StackGetWanScalerConfig64Bit(IntPtr hStack,
                                                          ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config);

        /// <summary>
        /// Passes the caller's WANSCALER_QUERY_OPTIMIZED_OUTBUF by ref for the native side to fill,
        /// and returns the status unchanged.
        /// </summary>
        public static uint StackGetWanScalerConfig(IntPtr hStack, ref WANSCALER_QUERY_OPTIMIZED_OUTBUF config)
        {
            if (Is64BitProcess)
            {
                return StackGetWanScalerConfig64Bit(hStack, ref config);
            }
            else
            {
                return StackGetWanScalerConfig32Bit(hStack, ref config);
            }
        }

        #region Obrotro Workspace App Credential Protocol Usage

        /// <summary>
        /// These three imports and their wrappers make up the credential group and share the
        /// PICADDAPI_CREDENTIALS and PICADDAPI_CONFIG structures.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetCredentialsSize")]
        public static extern uint StackGetCredentialsSize32Bit(IntPtr hStack,
                                                               ref uint credentialsSize);

        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetCredentialsSize")]
        public static extern uint StackGetCredentialsSize64Bit(IntPtr hStack,
                                                               ref uint credentialsSize);

        /// <summary>
        /// credentialsSize is ref rather than out, so the caller's starting value reaches native
        /// code as well as receiving the value written back. C# requires it to be assigned before
        /// the call.
        /// </summary>
        public static uint StackGetCredentialsSize(IntPtr hStack,
                                                   ref uint credentialsSize)
        {
            if (Is64BitProcess)
            {
                return StackGetCredentialsSize64Bit(hStack, ref credentialsSize);
            }
            else
            {
                return StackGetCredentialsSize32Bit(hStack, ref credentialsSize);
            }
        }

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetCredentials")]
        public static extern uint StackGetCredentials32Bit(IntPtr hStack,
                                                  ref PICADDAPI_CREDENTIALS credentials,
                                                  ref PICADDAPI_CONFIG config);

        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetCredentials")]
        public static extern uint StackGetCredentials64Bit(IntPtr hStack,
                                                  ref PICADDAPI_CREDENTIALS credentials,
                                                  ref PICADDAPI_CONFIG config);

        /// <summary>
        /// Both structures go by ref, so the native side can read what the caller set in them and
        /// write its results back into the caller's variables.
        /// </summary>
        public static uint StackGetCredentials(IntPtr hStack,
                                               ref PICADDAPI_CREDENTIALS credentials,
                                               ref PICADDAPI_CONFIG config)
        {
            if (Is64BitProcess)
            {
                return StackGetCredentials64Bit(hStack, ref credentials, ref config);
            }
            else
            {
                return StackGetCredentials32Bit(hStack, ref credentials, ref config);
            }
        }

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetCredentials2")]
        public static extern uint StackGetCredentials232Bit(IntPtr hStack,
                                                        ref PICADDAPI_CREDENTIALS credentials,
                                                        ref PICADDAPI_CONFIG config);

        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetCredentials2")]
        public static extern uint StackGetCredentials264Bit(IntPtr hStack,
                                                        ref PICADDAPI_CREDENTIALS credentials,
                                                        ref PICADDAPI_CONFIG config);

        /// <summary>
        /// Same parameters and types as StackGetCredentials; only the native entry point differs,
        /// so callers choose which export runs by choosing the wrapper.
        /// </summary>
        public static uint StackGetCredentials2(IntPtr hStack,
                                                ref PICADDAPI_CREDENTIALS credentials,
                                                ref PICADDAPI_CONFIG config)
        {
            if (Is64BitProcess)
            {
                return StackGetCredentials264Bit(hStack, ref credentials, ref config);
            }
            else
            {
                return StackGetCredentials232Bit(hStack, ref credentials, ref config);
            }
        }

        #endregion
        #endregion

        #region PICACHDD Functions

        //
        // PICACHDD Functions
        //
        [DllImport("Picaddapi.dll", EntryPoint = "PICAOpenChannel")]
        public static extern uint OpenChannel32Bit(IntPtr hConnection,
                                      CHANNELCLASS channel,
                                      [MarshalAs(UnmanagedType.LPStr)]
                                        string name,
                                      out IntPtr hChannel);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAOpenChannel")]
        public static extern uint OpenChannel64Bit(IntPtr hConnection,
                                      CHANNELCLASS channel,
                                      [MarshalAs(UnmanagedType.LPStr)]
                                        string name,
                                      out IntPtr hChannel);
        /// <summary>
        /// The channel name is marshaled as ANSI at the imports, and CHANNELCLASS travels as its
        /// underlying integer. The channel handle comes back in hChannel and is what CloseChannel
        /// and IOCTLChannel take.
        /// </summary>
        public static uint OpenChannel(IntPtr hConnection,
                                      CHANNELCLASS channel,
                                      [MarshalAs(UnmanagedType.LPStr)]
                                        string name,
                                      out IntPtr hChannel)
        {
            if (Is64BitProcess)
            {
                return OpenChannel64Bit(hConnection, channel, name, out hChannel);
            }
            else
            {
                return OpenChannel32Bit(hConnection, channel, name, out hChannel);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICACloseChannel")]
        public static extern uint CloseChannel32Bit(IntPtr hChannel);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICACloseChannel")]
        public static extern uint CloseChannel64Bit(IntPtr hChannel);
        /// <summary>
        /// Releases a handle from OpenChannel and returns the native status unchanged; the caller's
        /// hChannel variable is not cleared.
        /// </summary>
        public static uint CloseChannel(IntPtr hChannel)
        {
            if (Is64BitProcess)
            {
                return CloseChannel64Bit(hChannel);
            }
            else
            {
                return CloseChannel32Bit(hChannel);
            }
        }


        [DllImport("Picaddapi.dll", EntryPoint = "PICAIOCTLChannel")]
        public static extern uint IOCTLChannel32Bit(IntPtr hChannel,
                                       uint IoControlCode,
                                       IntPtr InBuffer,
                                       uint InBufferSize,
                                       IntPtr OutBuffer,
                                       uint OutBufferSize,
                                       out uint BytesReturned);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAIOCTLChannel")]
        public static extern uint IOCTLChannel64Bit(IntPtr hChannel,
                                       uint IoControlCode,
                                       IntPtr InBuffer,
                                       uint InBufferSize,
                                       IntPtr OutBuffer,
                                       uint OutBufferSize,
                                       out uint BytesReturned);
        /// <summary>
        /// Channel counterpart of IOCTLConnection and IOCTLStack, with the same rules for buffer
        /// ownership and byte sizes. The three share one parameter list and differ only in the
        /// handle they address and the export they call.
        /// </summary>
        public static uint IOCTLChannel(IntPtr hChannel,
                                       uint IoControlCode,
                                       IntPtr InBuffer,
                                       uint InBufferSize,
                                       IntPtr OutBuffer,
                                       uint OutBufferSize,
                                       out uint BytesReturned)
        {
            if (Is64BitProcess)
            {
                return IOCTLChannel64Bit(
                                       hChannel,
                                       IoControlCode,
                                       InBuffer,
                                       InBufferSize,
                                       OutBuffer,
                                       OutBufferSize,
                                       out BytesReturned);
            }
            else
            {
                return IOCTLChannel32Bit(
                                       hChannel,
                                       IoControlCode,
                                       InBuffer,
                                       InBufferSize,
                                       OutBuffer,
                                       OutBufferSize,
                                       out BytesReturned);
            }
        }
        #endregion

        #region PICAACR Functions

        //
        // PICAACR Functions
        //
        [DllImport("Picaddapi.dll", EntryPoint = "PICAGenerateCookie")]
        public static extern uint PICAGenerateCookie32Bit(ref ACRCOOKIE cookie);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAGenerateCookie")]
        public static extern uint PICAGenerateCookie64Bit(ref ACRCOOKIE cookie);
        /// <summary>
        /// Takes no connection, stack or channel handle. The ACRCOOKIE is passed by ref, and the
        /// native side writes into the caller's variable.
        /// </summary>
        public static uint PICAGenerateCookie(ref ACRCOOKIE cookie)
        {
            if (Is64BitProcess)
            {
                return PICAGenerateCookie64Bit(ref cookie);
            }
            else
            {
                return PICAGenerateCookie32Bit(ref cookie);
            }
        }



        #endregion

        #region PICADD MONITOR LAYOUT

        /// <summary>
        /// Gets the latest client monitor layout
        /// </summary>
        /// <param name="hStack">handle to Pica stack</param>
        /// <param name="clientMonLayout">specified a buffer for the client monitor layout structure</param>
        /// <param name="layoutSize">specified the size of the layout structure buffer
        /// Returns the size of the structure that is copied in the buffer </param>
        /// <returns>
        /// STATUS_INVALID_HANDLE: hStack is NULL
        /// STATUS_INVALID_PARAMETERS: clienMonLayout is NULL
        /// STATUS_BUFFER_TOO_SMALL: Insufficient buffer to return the layout structure.
        /// STATUS_SUCCESS if success
        /// </returns>

        [DllImport("Picaddapi.dll", EntryPoint = "PICAStackGetClientMonitorLayout")]
        public static extern uint StackGetClientMonitorLayout32Bit(IntPtr hStack, IntPtr clientMonLayout,
            ref uint layoutSize);
        [DllImport("Picaddapi64.dll", EntryPoint = "PICAStackGetClientMonitorLayout")]
        public static extern uint StackGetClientMonitorLayout64Bit(IntPtr hStack, IntPtr clientMonLayout,
            ref uint layoutSize);
        /// <summary>
        /// Because clientMonLayout is a bare IntPtr, the marshaler neither allocates nor copies it.
        /// The caller allocates the memory (for example with Marshal.AllocHGlobal), reads the
        /// layout out with Marshal.PtrToStructure after a success status, and frees the memory
        /// itself.
        /// </summary>
        public static uint StackGetClientMonitorLayout(IntPtr hStack, IntPtr clientMonLayout,
            ref uint layoutSize)
        {
            if (Is64BitProcess)
            {
                return StackGetClientMonitorLayout64Bit(hStack, clientMonLayout, ref layoutSize);
            }
            else
            {
                return StackGetClientMonitorLayout32Bit(hStack, clientMonLayout, ref layoutSize);
            }
        }

        #region SigningI2SignPacketCallBack

        /// <summary>
        /// The wrapper below is named RegisterSI2SignPacketCallback, but both imports bind the
        /// export RegisterPdCrypt3SignPacketCallback.
        /// </summary>
        [DllImport("Picaddapi.dll", EntryPoint = "RegisterPdCrypt3SignPacketCallback")]
        public static extern void RegisterPdCrypt3SignPacketCallback32Bit (IntPtr funcPointer);

        [DllImport("Picaddapi64.dll", EntryPoint = "RegisterPdCrypt3SignPacketCallback")]
        public static extern void RegisterPdCrypt3SignPacketCallback64Bit(IntPtr funcPointer);

        /// <summary>
        /// funcPointer is a raw native function pointer passed to the matching library. If it comes
        /// from Marshal.GetFunctionPointerForDelegate, the delegate must stay referenced for as
        /// long as native code may call it, because the garbage collector does not track the raw
        /// pointer. No status is returned.
        /// </summary>
        public static void RegisterSI2SignPacketCallback(IntPtr funcPointer)
        {
            if (Is64BitProcess)
            {
                RegisterPdCrypt3SignPacketCallback64Bit(funcPointer);
                
            }
            else
            {
                RegisterPdCrypt3SignPacketCallback32Bit(funcPointer);
            }
        }

        #endregion



        #endregion

    }
}
