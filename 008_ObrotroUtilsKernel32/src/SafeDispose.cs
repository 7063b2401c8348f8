/*
 * Gives derived classes one cleanup hook, SafeDisposeObj, reached from Dispose or from the
 * finalizer, with the disposing flag telling which path called it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    public abstract class SafeDispose : IDisposable
    {
        private int _disposed;

        public SafeDispose()
        {
        }

        ~SafeDispose()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed
        {
            get { return (_disposed != 0); }
        }

        private void Dispose(bool disposing)
        {
            // The atomic swap lets only the first caller through, so cleanup runs once even if two
            // threads, or Dispose and the finalizer, race.
            if (0 == Interlocked.Exchange(ref _disposed, 1))
            {
                SafeDisposeObj(disposing);
            }
            else
            {
                Trace.WriteLine("Skipped duplicate dispose.", "Trace9");
            }
        }

        protected abstract void SafeDisposeObj(bool disposing);
    }
}
