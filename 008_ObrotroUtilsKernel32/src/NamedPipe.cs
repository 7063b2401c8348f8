/*
 * Wraps a Win32 named pipe handle so that fixed-size structs can be sent and received whole.
 * NamedPipeClient opens an existing pipe, and NamedPipeServer creates one and waits for a client.
 * Each typed Read or Write marshals the struct through an UnmanagedBuffer sized to it, then hands
 * that buffer to the byte-level method that issues the kernel read or write. When the handle was
 * opened for overlapped I/O, a single SafeOverlapped and its event are shared by every operation
 * on that pipe object, so operations on one instance must not run at the same time. Failures are
 * logged and returned as false or, from the factories, null.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.Utils.Kernel32
{
    public class NamedPipe : SafeDispose
    {
        /// <summary>
        /// Passed to CreateNamedPipe as the pipe's default time-out, which that Win32 API counts in
        /// milliseconds.
        /// </summary>
        public const int DefaultPipeTimeout = 5000;

        /// <summary>
        /// The factories set these from the open or file flags and the pipe mode; Overlapped alone
        /// decides whether the constructor creates a SafeOverlapped.
        /// </summary>
        [Flags]
        protected enum Flags { Overlapped = 0x1, MsgMode = 0x2 };

        private SafeFileHandle _handle;
        private SafeOverlapped _overlapped;
        private Flags _flags;
        /// <summary>
        /// Holds the full \\.\pipe\ path once a factory sets it, and is used only in log messages.
        /// </summary>
        protected string _name = "unnamed";

        /// <summary>
        /// The SafeFileHandle here owns the handle, so disposing this object closes the pipe. Later
        /// methods test whether _overlapped is null to tell overlapped mode from blocking mode.
        /// </summary>
        protected NamedPipe(IntPtr handle, Flags flags)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            _handle = new SafeFileHandle(handle, true);
            if ((flags & Flags.Overlapped) != 0)
            {
                _overlapped = new SafeOverlapped();
            }
            _flags = flags;

            trace.Exit();
        }

        protected IntPtr Handle { get { return _handle.DangerousGetHandle(); } }
        protected SafeOverlapped Overlapped { get { return _overlapped; } }

        /// <summary>
        /// Waits with no limit; every method here treats -1 as wait forever.
        /// </summary>
        public bool Read<T>(ref T obj) where T : struct
        {
            return Read<T>(ref obj, -1);
        }

        /// <summary>
        /// The new manual-reset event is never set, so the wait can end only by completion, timeout
        /// or error.
        /// </summary>
        public bool Read<T>(ref T obj, int timeout) where T : struct
        {
            return Read<T>(ref obj, timeout, new EventWaitHandle(false, EventResetMode.ManualReset));
        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf&lt;T&gt; bytes into a scratch buffer, then unmarshals them
        /// into obj. Because the byte-level Read succeeds only for a full read, obj is replaced
        /// only after the whole struct has arrived.
        /// </summary>
        public bool Read<T>(ref T obj, int timeout, EventWaitHandle cancelEvent) where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            bool bRet = false;

            try
            {
                // Alloc only sizes the buffer from obj and copies nothing into it, since a
                // successful read overwrites every byte.
                using (var buffer = UnmanagedBuffer.Alloc<T>(obj, MethodBase.GetCurrentMethod()))
                {
                    if (Read(buffer, timeout, cancelEvent))
                    {
                        bRet = buffer.ToStructure<T>(0, ref obj);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Log("exception type={0} message={1}", e.GetType(), e.Message);
                trace.Log("Stacktrace {0}", e.StackTrace);
                trace.Except(e);
            }

            trace.Exit("Return:{0}", bRet);
            return bRet;
        }

        private bool Read(UnmanagedBuffer data, int timeout, EventWaitHandle cancelEvent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            // A finite timeout needs the overlapped event to wait on, so on a blocking handle the
            // method returns false at once without touching the pipe.
            if (timeout != -1 && _overlapped == null)
            {
                return false;
            }

            IntPtr pOvlErlapped = IntPtr.Zero;
            if (_overlapped != null)
            {
                pOvlErlapped = _overlapped.Native;
            }

            UInt32 bytesRead = 0;
            bool bRet = Kernel32.ReadPtr(Handle, data.Address, data.Size, ref bytesRead, pOvlErlapped);
            Error err = Error.Last;
            // An overlapped read normally returns false with IO_PENDING. Either that or immediate
            // success leads to GetResult, which waits (bounded by timeout and cancelEvent) and
            // then collects the byte count. On a blocking handle, bytesRead is already final.
            if (bRet || err.Code == ERROR_CODE.IO_PENDING)
            {
                if (pOvlErlapped != IntPtr.Zero)
                {
                    bRet = _overlapped.GetResult(Handle, timeout, ref bytesRead, cancelEvent);
                    err.Reset();
                }
            }
            if (!bRet)
            {
                if (err.Code == ERROR_CODE.BROKEN_PIPE)
                {
                    trace.Log(FunctionTraceLevel.INFO, "Read Pipe:{0} {1} {2}", _name, err.Code, err.Text);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.INFO, "Read Pipe:{0} Error {1} {2}", _name, err.Code, err.Text);
                }
            }
            else if (bytesRead != data.Size)
            {
                // A read counts only if it filled the whole buffer. For a 16-byte struct, a
                // 12-byte message logs Expected:16 Read:12 and returns false, so a short message
                // never reaches ToStructure.
                trace.Log(FunctionTraceLevel.ERROR, "Pipe:{0} Expected:{1} Read:{2}", _name, data.Size, bytesRead);
                bRet = false;
            }
            else
            {
                // Marking the buffer full is what lets ToStructure read it, because ToStructure
                // checks against Length, not Size.
                data.Length = data.Size;
            }

            trace.Exit("Return:{0}", bRet);
            return bRet;
        }

        public bool Write<T>(T obj) where T : struct
        {
            return Write<T>(obj, -1);
        }

        public bool Write<T>(T obj, int timeout) where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            bool bRet = false;

            // AllocCopy marshals obj into the buffer and sets Length to the struct size, which is
            // the byte count Write sends.
            using (var buffer = UnmanagedBuffer.AllocCopy(obj, MethodBase.GetCurrentMethod()))
            {
                bRet = Write(buffer, timeout);
            }

            trace.Exit("Return:{0}", bRet);
            return bRet;
        }

        /// <summary>
        /// Sends data.Length bytes, not data.Size, so a buffer partly filled through ToPtr sends
        /// only its filled part. Timeout rules match Read, but no cancel event is taken, so an
        /// overlapped wait here can only complete, time out or fail.
        /// </summary>
        public bool Write(UnmanagedBuffer data, int timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            if (timeout != -1 && _overlapped == null)
            {
                return false;
            }

            IntPtr pOvlErlapped = IntPtr.Zero;
            if (_overlapped != null)
            {
                pOvlErlapped = _overlapped.Native;
            }

            UInt32 bytesWritten = 0;
            bool bRet = Kernel32.WritePtr(Handle, data.Address, data.Length, ref bytesWritten, pOvlErlapped);
            Error err = Error.Last;
            if (bRet || err.Code == ERROR_CODE.IO_PENDING)
            {
                if (pOvlErlapped != IntPtr.Zero)
                {
                    bRet = _overlapped.GetResult(Handle, timeout, ref bytesWritten);
                    err.Reset();
                }
            }
            if (!bRet)
            {
                trace.Log("Write Pipe:{0} Error{1} {2}", _name, err.Code, err.Text);
            }
            else if (bytesWritten != data.Length)
            {
                // A partial write counts as failure: writing 10 bytes of a 16-byte struct returns
                // false.
                trace.Log("Pipe:{0} Expected:{1} Wrote:{2}", _name, data.Length, bytesWritten);
                bRet = false;
            }

            trace.Exit("Return:{0}", bRet);
            return bRet;
        }

        /// <summary>
        /// Disposes the SafeOverlapped, which frees its native OVERLAPPED, then the owning handle,
        /// which closes the pipe.
        /// </summary>
        protected override void SafeDisposeObj(bool disposing)
        {
            if (_overlapped != null)
            {
                _overlapped.Dispose();
            }
            _handle.Dispose();
        }
    }

    public class NamedPipeClient : NamedPipe
    {
        // static method to create instance of subclass
        public static NamedPipeClient Open(string name, PIPE_MODE pipeMode, FILE_FLAGS fileFlags, int timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.INFO, "Name:{0}", name);

            // Client and server both take a bare name and prefix the local pipe namespace, so "x"
            // becomes \\.\pipe\x.
            name = @"\\.\pipe\" + name;
            NamedPipeClient client = null;
            // WaitNamedPipe waits up to timeout for a server instance to become available. If none
            // does, null is returned without any attempt to open.
            if (!Kernel32.WaitNamedPipe(name, timeout))
            {
                Error err = Error.Last;
                trace.Log("Pipe:{0} Error:{1} {2}", name, err.Code, err.Text);
            }
            else
            {
                // OPEN_EXISTING with no sharing opens the server's end of the pipe. fileFlags pass
                // through unchanged, so FILE_FLAGS.OVERLAPPED here is what makes the client
                // overlapped.
                IntPtr pipeHandle = Kernel32.CreateFile(
                    lpFileName: name,
                    dwDesiredAccess: FILE_ACCESS.FILE_READ_DATA | FILE_ACCESS.FILE_WRITE_DATA | FILE_ACCESS.FILE_APPEND_DATA | FILE_ACCESS.FILE_READ_EA | FILE_ACCESS.FILE_WRITE_EA | FILE_ACCESS.FILE_READ_ATTRIBUTES | FILE_ACCESS.FILE_WRITE_ATTRIBUTES | FILE_ACCESS.READ_CONTROL | FILE_ACCESS.SYNCHRONIZE,
                    dwShareMode: SHARE_MODE.NONE,
                    lpSecurityAttributes: IntPtr.Zero,
                    dwCreationDisposition: CREATE_MODE.OPEN_EXISTING,
                    dwFlagsAndAttributes: fileFlags,
                    hTemplateFile: IntPtr.Zero);

                // This SafeFileHandle does not own pipeHandle and serves only to test IsInvalid,
                // which is true for zero or INVALID_HANDLE_VALUE. The handle is taken over by the
                // owning SafeFileHandle built in the base constructor.
                var handle = new SafeFileHandle(pipeHandle, false);
                if (!handle.IsInvalid)
                {
                    NamedPipe.Flags flags = 0;
                    if (((int)fileFlags & (int)FILE_FLAGS.OVERLAPPED) != 0)
                    {
                        flags |= Flags.Overlapped;
                    }
                    // A client handle starts in byte read mode, so message read mode must be set
                    // explicitly when requested. If that fails, the handle is closed and zeroed,
                    // which makes Open return null.
                    if ((int)(PIPE_MODE.READMODE_MESSAGE & pipeMode) == (int)PIPE_MODE.READMODE_MESSAGE)
                    {
                        UInt32 dwMode = (uint)PIPE_MODE.READMODE_MESSAGE;
                        if (!Kernel32.SetNamedPipeHandleState(pipeHandle, ref dwMode, IntPtr.Zero, IntPtr.Zero))
                        {
                            Error err = Error.Last;
                            trace.Log("Error setting client pipe to msg mode. Pipe:{0} Error:{1} {2}", name, err.Code, err.Text);

                            Kernel32.CloseHandle(pipeHandle);
                            pipeHandle = IntPtr.Zero;
                        }

                        flags |= Flags.MsgMode;
                    }

                    // subclass instantiates itself
                    if (pipeHandle != IntPtr.Zero)
                    {
                        client = new NamedPipeClient(pipeHandle, flags);
                        client._name = name;
                    }
                }
                else
                {
                    Error err = Error.Last;
                    trace.Log("Error creating client pipe handle. Pipe:{0} Error:{1} {2}", name, err.Code, err.Text);
                }
            }

            trace.Exit("Handle set={0}", client != null);
            return client;
        }

        // subclass constructor is private
        private NamedPipeClient(IntPtr handle, Flags flags) : base(handle, flags)
        {
        }
    }

    public class NamedPipeServer : NamedPipe
    {
        // static method to create instance of subclass
        public static NamedPipeServer Create(string name, OPEN_MODE openMode, PIPE_MODE pipeMode, UInt32 maxBufferSize, FileSecurity security)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.INFO, "Name:{0}", name);

            name = @"\\.\pipe\" + name;
            UnmanagedBuffer securityDescriptor = null;
            UnmanagedBuffer securityAttributes = null;
            NamedPipeServer server = null;
            try
            {
                IntPtr serverHandle = IntPtr.Zero;
                // With a FileSecurity, its binary descriptor is copied into unmanaged memory, and
                // a SECURITY_ATTRIBUTES pointing at it is marshalled into a second buffer. Without
                // one, IntPtr.Zero gives the pipe default security.
                if (security != null)
                {
                    var secDescOnBin = security.GetSecurityDescriptorBinaryForm();
                    securityDescriptor = new UnmanagedBuffer((uint)secDescOnBin.Length, MethodBase.GetCurrentMethod());
                    Marshal.Copy(secDescOnBin, 0, securityDescriptor.Address, secDescOnBin.Length);

                    var secAttrs = new SECURITY_ATTRIBUTES();
                    // The structure's length field must hold its marshalled size, as the Win32 API
                    // expects.
                    secAttrs.Length = (uint)Marshal.SizeOf<SECURITY_ATTRIBUTES>(secAttrs);
                    secAttrs.SecurityDescriptor = securityDescriptor.Address;
                    secAttrs.InheritHandle = false;

                    securityAttributes = UnmanagedBuffer.Alloc<SECURITY_ATTRIBUTES>(secAttrs, MethodBase.GetCurrentMethod());
                    Marshal.StructureToPtr<SECURITY_ATTRIBUTES>(secAttrs, securityAttributes.Address, false);
                }

                // The arguments follow CreateNamedPipe's order: one instance, maxBufferSize for
                // both the out and in buffers, then DefaultPipeTimeout.
                serverHandle = Kernel32.CreateNamedPipe(name, openMode, pipeMode, 1, maxBufferSize, maxBufferSize, DefaultPipeTimeout, securityAttributes != null ? securityAttributes.Address : IntPtr.Zero);
                var handle = new SafeFileHandle(serverHandle, false);
                if (!handle.IsInvalid)
                {
                    NamedPipe.Flags flags = 0;
                    // The Overlapped and MsgMode flags are derived from the requested modes rather
                    // than queried from the created handle.
                    if ((openMode & OPEN_MODE.OVERLAPPED) != 0)
                    {
                        flags |= Flags.Overlapped;
                    }
                    if ((pipeMode & PIPE_MODE.MESSAGE) != 0)
                    {
                        flags |= Flags.MsgMode;
                    }

                    // subclass instantiates itself
                    server = new NamedPipeServer(serverHandle, flags);
                    server._name = name;
                }
                else
                {
                    Error err = Error.Last;
                    trace.Log("Pipe:{0} Error:{1} {2}", name, err.Code, err.Text);
                }
            }
            finally
            {
                // Both descriptor buffers are freed whether or not creation succeeded, since
                // CreateNamedPipe needs them only during the call.
                if (securityAttributes != null)
                {
                    securityAttributes.Dispose();
                }
                if (securityDescriptor != null)
                {
                    securityDescriptor.Dispose();
                }
            }

            trace.Exit();
            return server;
        }

        // subclass constructor is private
        private NamedPipeServer(IntPtr handle, Flags flags) : base(handle, flags)
        {
        }

        /// <summary>
        /// Waits with no limit for a client, using a cancel event that nothing can set.
        /// </summary>
        public bool Connect()
        {
            return Connect(-1, new EventWaitHandle(false, EventResetMode.ManualReset));
        }

        /// <summary>
        /// Returns true once a client is connected. A finite timeout on a non-overlapped pipe is
        /// logged and gives false.
        /// </summary>
        public bool Connect(int timeout, EventWaitHandle cancelEvent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bRet = false;

            if (-1 != timeout && Overlapped == null)
            {
                trace.Log("Timeout only valid if opened for OVERLAPPED IO");
            }
            else
            {
                IntPtr pOvlErlapped = IntPtr.Zero;
                if (Overlapped != null)
                {
                    // always make sure the Event is reset
                    Overlapped.Event.Reset();
                    pOvlErlapped = Overlapped.Native;
                }

                bRet = Kernel32.ConnectNamedPipe(Handle, pOvlErlapped);
                // A false return is not always failure: PIPE_CONNECTED means a client connected
                // between CreateNamedPipe and this call, and it is turned into success below.
                if (!bRet)
                {
                    Error err = Error.Last;
                    // IO_PENDING is the normal reply to an overlapped connect, and PIPE_LISTENING
                    // comes from a pipe in nonblocking mode. In both cases the code waits for the
                    // event when the handle was opened for overlapped I/O.
                    if ((err.Code == ERROR_CODE.IO_PENDING || err.Code == ERROR_CODE.PIPE_LISTENING) && Overlapped != null)
                    {
                        // Setting the code to zero first means a wait that completes leaves it at
                        // zero, which the check below accepts as connected.
                        err.Reset(0);
                        SafeOverlapped.WaitResult res = Overlapped.Wait(timeout, cancelEvent);
                        if (SafeOverlapped.WaitResult.WaitCancelled == res)
                        {
                            trace.Log("Pipe:{0} IO Cancelled", _name);

                            // CancelIo cancels the pending connect so it does not stay outstanding
                            // on the shared OVERLAPPED. OPERATION_ABORTED then makes the result
                            // false.
                            Kernel32.CancelIo(Handle);
                            err.Reset((uint)ERROR_CODE.OPERATION_ABORTED);
                        }
                        else if (SafeOverlapped.WaitResult.OperationCompleted != res)
                        {
                            err.Reset();
                        }
                    }
                    if ((err.Code == 0 || err.Code == ERROR_CODE.PIPE_CONNECTED))
                    {
                        bRet = true;
                    }
                    else
                    {
                        trace.Log("Pipe:{0} Error:{1} {2}", _name, err.Code, err.Text);
                    }
                }
            }

            trace.Exit();

            return bRet;
        }

        /// <summary>
        /// Drops the current client so that the same server instance can Connect again; a failure
        /// is only logged.
        /// </summary>
        public void Disconnect()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (!Kernel32.DisconnectNamedPipe(Handle))
            {
                Error err = Error.Last;
                trace.Log("Pipe:{0} Error:{1} {2}", _name, err.Code, err.Text);
            }

            trace.Exit();
        }
    }
}
