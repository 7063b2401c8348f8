/*
 * Wraps one session's display operations: each public method other than Start and Dispose passes
 * the session id given to the constructor to a GfxMgr call, returning its result where there is
 * one, with each call bracketed by a FunctionTrace entry and exit. Connecting to a remote client,
 * switching back to local, the logon notice, the SAS desktop toggle, rectangle redraws and raw
 * data forwarding all use that one stored id. Dispose and the finalizer share Dispose(bool). Only
 * the explicit Dispose path reaches Stop, which calls GfxMgr.Close for the session, and the
 * disposed flag makes later calls skip it.
 */
using System;
using Obrotro.Portica.Base;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.Portica.Interop;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    class DisplayManager
    {
        /// <summary>
        /// Session id handed to every GfxMgr call; -1 holds only until the constructor overwrites
        /// it.
        /// </summary>
        int _sessionId = -1;
        bool _alreadyDisposed = false;
        readonly object _instanceLock = new object();

        public DisplayManager(int sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            this._sessionId = sessionId;

            trace.Exit();
        }

        ~DisplayManager()
        {
            // Passes false so that the finalizer path never calls Stop or GfxMgr.Close.
            Dispose(false);
        }

        public void Dispose()
        {
            // Call the core dispose code
            Dispose(true);

            // Prevent the object from being moved to the finalization queue when
            // the destructor does not have to run
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs Stop at most once, because the first call sets _alreadyDisposed and a second
        /// Dispose() then does nothing. A call from the finalizer (disposing false) still sets the
        /// flag but does not stop anything.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
  
            // Check if Dispose has already been called
            if (_alreadyDisposed == false)
            {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    Stop();
                }
            }

            _alreadyDisposed = true;
        }

        public bool AlreadyDisposed
        {
            get { return _alreadyDisposed; }
        }


        public void Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Exit();
        }

        public void Stop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            GfxMgr.Close(_sessionId);

            trace.Exit();
        }

        /// <summary>
        /// Same as SwitchDisplayToLocal(true).
        /// </summary>
        public bool SwitchDisplayToLocal()
        {
            return SwitchDisplayToLocal(true);
        }

        public bool EnableSasDesktop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Enable and Disable differ only in the flag given to DisplaySasDesktop: true here,
            // false in DisableSasDesktop.
            bool result = GfxMgr.DisplaySasDesktop(_sessionId, true);

            trace.Exit();
            return result;
        }

        public bool DisableSasDesktop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = GfxMgr.DisplaySasDesktop(_sessionId, false);

            trace.Exit();
            return result;
        }

        public bool SwitchDisplayToLocal(bool restoreConsole)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Switching to local is done through GfxMgr.Disconnect, with restoreConsole passed
            // through unchanged.
            bool result = GfxMgr.Disconnect(_sessionId, restoreConsole);

            trace.Exit();
            return result;
        }

        public bool ConnectToRemote(ICA_CLIENT_ID clientId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Copies the three fields of the caller's ICA_CLIENT_ID into the GfxMgr form. A local
            // struct must have all fields assigned before it is passed, so a new field there needs
            // a line here.
            GfxMgr.ClientId gfx_clientId;
            gfx_clientId.productId = clientId.ProductId;
            gfx_clientId.serialNumber = clientId.SerialNumber;
            gfx_clientId.name = clientId.Name;
            bool result = GfxMgr.Connect(_sessionId, gfx_clientId);

            trace.Exit();
            return result;
        }

        public bool NotifyLogon()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = GfxMgr.NotifyLogon(_sessionId);

            trace.Exit();
            return result;
        }

        public bool RedrawExtendedRectangle(SMALL_RECT smallrect)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Field-by-field copy from SMALL_RECT to GfxMgr.Rect, keeping left, top, right and
            // bottom in the same roles.
            GfxMgr.Rect rect;
            rect.left = smallrect.Left;
            rect.top = smallrect.Top;
            rect.right = smallrect.Right;
            rect.bottom = smallrect.Bottom;

            bool result = GfxMgr.RedrawRect(_sessionId, rect);
            
            trace.Exit();
            return result;
        }

        public bool FowardC2SProtocol(IntPtr data, uint size)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Forwards the caller's pointer and byte count unchanged, with no copy or check here.
            bool result = GfxMgr.ClientCmd(_sessionId, data, size);

            trace.Exit();
            return result;
        }
    }
}
