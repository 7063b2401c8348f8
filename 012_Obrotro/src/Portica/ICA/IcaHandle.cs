/*
 * Wraps a native handle so that IOCTLs can be issued on it and the handle is closed on disposal;
 * derived classes supply the actual close and IOCTL calls. Both DeviceIoControl overloads replace
 * null buffers with zero-sized ones, pass the buffers' addresses and sizes to HandleIOControl, and
 * on status 0 set the output buffer's Length to the byte count returned. One overload reduces the
 * result to a bool, and the other returns the raw status together with the returned size. Disposal
 * passes the current handle to Close and then zeroes it.
 */
using System;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
	internal abstract class IcaHandle : SafeDispose
	{
		/// <summary>
		/// Set once by the constructor and zeroed only by SafeDisposeObj, so Handle reads
		/// IntPtr.Zero after disposal.
		/// </summary>
		private IntPtr _handle = IntPtr.Zero;
		
		public IcaHandle(IntPtr handle)
		{
			this._handle = handle;
		}

		// Public Properties ////////////////////////////////////////////
		
		public IntPtr Handle 
		{
			get { return this._handle; }
		}

		// Public methods //////////////////////////////////////////////

		public bool DeviceIoControl(Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
		{
			FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.VERBOSE, "IOCTL:{0}", code);

			uint status = 1;

			// A zero-sized substitute lets the call read Address and Size without null checks for
			// IOCTLs that take no input or produce no output.
			if(ibuff == null)
				ibuff = new UnmanagedBuffer(0, System.Reflection.MethodBase.GetCurrentMethod());

			if(obuff == null)
				obuff = new UnmanagedBuffer(0, System.Reflection.MethodBase.GetCurrentMethod());

			try
			{                
				uint bytes = 0;
				status = this.HandleIOControl(this._handle, (uint)code, ibuff.Address, ibuff.Size, obuff.Address, obuff.Size, out bytes);
				// On success, Length records how much of the buffer was filled, e.g. Size 512 and
				// 40 bytes returned gives Length 40; on failure Length is left unchanged and only
				// the status is logged.
				if(status == 0)
					obuff.Length = bytes; //required
				else 
					ft.Log("IOControl Status:{0}", status);

			}
			catch(Exception ex)
			{
				ft.Except(ex);
				throw;
			}
			ft.Exit();
			return(status==0);
		}
        public uint DeviceIoControl(Ioctl.IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff, out uint returnedSize)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.VERBOSE, "IOCTL:{0}", code);

            uint status = 1;

            if(ibuff == null)
                ibuff = new UnmanagedBuffer(0, System.Reflection.MethodBase.GetCurrentMethod());

            if(obuff == null)
                obuff = new UnmanagedBuffer(0, System.Reflection.MethodBase.GetCurrentMethod());

            try
            {                
                status = this.HandleIOControl(this._handle, (uint)code, ibuff.Address, ibuff.Size, obuff.Address, obuff.Size, out returnedSize);
                if(status == 0)
                    obuff.Length = returnedSize; //required
                else 
                    ft.Log("IOControl Status:{0}", status);

            }
            catch(Exception ex)
            {
                ft.Except(ex);
                throw;
            }
            ft.Exit();
            return status;
        }

		// Overrides /////////////////////////////////////////////////////////////////////////////////////////
		
		protected override void SafeDisposeObj(bool disposing)
		{
			Close(_handle);
			_handle = IntPtr.Zero;
		}

        protected abstract void Close(System.IntPtr handle);
        /// <summary>
        /// Implementations must return 0 for success, because both callers treat only 0 as success
        /// and only then trust bytes as the output length.
        /// </summary>
        protected abstract uint HandleIOControl(System.IntPtr handle, uint code, 
            System.IntPtr pIn, uint iLength,
            System.IntPtr pOut, uint oLength, out uint bytes);

	} //IcaHandle
}// Obrotro.Portica.ICA
