/*
 * Trace takes the ETW provider GUID from the TracingModule attribute on the module type, or from
 * its assembly when the type has none. The first trace, or the first IsEnabled check, registers
 * that provider through the lazy handle, so no setup call is needed. Every public method passes a
 * fixed category and level to Write, which sends the message as one string event. IsEnabled uses
 * the same keyword and level mapping to report whether any session would receive such an event.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// CDF trace of one module, written as ETW events of the provider its TracingModule attribute
    /// names. The category selects the keyword bit (1 &lt;&lt; category) and the numbered level the
    /// event level, so a session enabled at level N gets the levels 0 to N of its categories.
    /// </summary>
    public class Trace
    {
        /// <summary>
        /// Each value is a bit position in the ETW keyword, so Error gives 0x2 and AOLog gives
        /// 0x20. Bit 0 is never set by this class.
        /// </summary>
        public enum Category
        {
            Error = 1,
            Trace = 2,
            EntryExit = 3,
            Private = 4,
            AOLog = 5
        }

        public enum SeverityLevel
        {
            /// <summary>
            /// LogTrace casts this value to a byte, so Info is written at level 4, the same level
            /// TraceMsg4 uses in the Trace category.
            /// </summary>
            Info = 4
        }

        /// <summary>
        /// This holds the ETW registration handle, where 0 means tracing is off. Lazy's default
        /// thread-safety mode runs the factory once, even when several threads trace for the first
        /// time together.
        /// </summary>
        private readonly Lazy<long> _handle;

        public Trace(Type moduleType)
        {
            // The class attribute wins over the assembly attribute. One of the two must exist,
            // because module is dereferenced on the next line.
            TracingModuleAttribute module = (TracingModuleAttribute)(Attribute.GetCustomAttribute(moduleType, typeof(TracingModuleAttribute))
                ?? Attribute.GetCustomAttribute(moduleType.Assembly, typeof(TracingModuleAttribute)));
            // The GUID is copied into a local because EventRegister takes it by ref, and the
            // lambda captures this local.
            Guid provider = module.Guid;
            // The provider is registered at the first trace, so making a Trace calls no native code.
            // Where the host has no ETW, the handle stays 0 and tracing is off: a trace never stops the caller.
            _handle = new Lazy<long>(() =>
            {
                long handle = 0;
                try
                {
                    // Only a missing DLL or a missing entry point is caught. Either one leaves
                    // handle at 0.
                    EventRegister(ref provider, IntPtr.Zero, IntPtr.Zero, out handle);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                }
                return handle;
            });
        }

        public void LogTrace(Category category, SeverityLevel level, string message) { Write(category, (byte)level, message); }

        public void TraceMsg(string message) { Write(Category.Trace, 0, message); }
        public void TraceMsg1(string message) { Write(Category.Trace, 1, message); }
        public void TraceMsg2(string message) { Write(Category.Trace, 2, message); }
        public void TraceMsg3(string message) { Write(Category.Trace, 3, message); }
        public void TraceMsg4(string message) { Write(Category.Trace, 4, message); }
        public void TraceMsg5(string message) { Write(Category.Trace, 5, message); }
        public void TraceMsg6(string message) { Write(Category.Trace, 6, message); }
        public void TraceMsg7(string message) { Write(Category.Trace, 7, message); }
        public void TraceMsg8(string message) { Write(Category.Trace, 8, message); }
        public void TraceMsg9(string message) { Write(Category.Trace, 9, message); }

        /// <summary>
        /// Errors are written at level 1, not 0, so a session enabled at level 0 does not receive
        /// them.
        /// </summary>
        public void TraceErr(string message) { Write(Category.Error, 1, message); }

        public void TraceEntryExit(string message) { Write(Category.EntryExit, 0, message); }
        public void TraceEntryExit5(string message) { Write(Category.EntryExit, 5, message); }
        public void TraceEntryExit6(string message) { Write(Category.EntryExit, 6, message); }
        public void TraceEntryExit7(string message) { Write(Category.EntryExit, 7, message); }
        public void TraceEntryExit8(string message) { Write(Category.EntryExit, 8, message); }
        public void TraceEntryExit9(string message) { Write(Category.EntryExit, 9, message); }

        public void TracePrivate(string message) { Write(Category.Private, 0, message); }
        public void TracePrivate1(string message) { Write(Category.Private, 1, message); }
        public void TracePrivate2(string message) { Write(Category.Private, 2, message); }
        public void TracePrivate3(string message) { Write(Category.Private, 3, message); }
        public void TracePrivate4(string message) { Write(Category.Private, 4, message); }
        public void TracePrivate5(string message) { Write(Category.Private, 5, message); }
        public void TracePrivate6(string message) { Write(Category.Private, 6, message); }
        public void TracePrivate7(string message) { Write(Category.Private, 7, message); }
        public void TracePrivate8(string message) { Write(Category.Private, 8, message); }
        public void TracePrivate9(string message) { Write(Category.Private, 9, message); }

        // The admin-console log takes the FunctionTrace level numbers: 0 critical error to 4 info.
        public void AOLogCriticalError(string format, params object[] args) { Write(Category.AOLog, 0, string.Format(format, args)); }
        /// <summary>
        /// The AOLog methods format the message before Write checks the handle. The formatting
        /// cost, and any FormatException, therefore occur even when tracing is off.
        /// </summary>
        public void AOLogImportantError(string format, params object[] args) { Write(Category.AOLog, 1, string.Format(format, args)); }
        public void AOLogImportantWarning(string format, params object[] args) { Write(Category.AOLog, 2, string.Format(format, args)); }
        public void AOLogCriticalInfo(string format, params object[] args) { Write(Category.AOLog, 3, string.Format(format, args)); }
        public void AOLogImportantInfo(string format, params object[] args) { Write(Category.AOLog, 4, string.Format(format, args)); }

        /// <summary>
        /// Whether a session listens; found by reflection (Obrotro.Diagnostics.Events.Library), whose
        /// categories count from 0 where CDF's count from 1.
        /// </summary>
        private bool IsEnabled(int category, int level)
        {
            // The library counts categories from 0, so category 0 becomes Category.Error (1) and
            // keyword 0x2. The level is truncated to a byte.
            return _handle.Value != 0 && EventProviderEnabled(_handle.Value, (byte)level, Keyword((Category)(category + 1)));
        }

        private void Write(Category category, byte level, string message)
        {
            // Reading Value here triggers registration on the first trace.
            if (_handle.Value != 0)
            {
                EventWriteString(_handle.Value, level, Keyword(category), message);
            }
        }

        private static ulong Keyword(Category category)
        {
            // For example, EntryExit (3) shifts to keyword 0x8.
            return 1UL << (int)category;
        }

        [DllImport("advapi32.dll")]
        private static extern uint EventRegister(ref Guid providerId, IntPtr enableCallback, IntPtr callbackContext, out long regHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint EventWriteString(long regHandle, byte level, ulong keyword, string message);

        /// <summary>
        /// EventProviderEnabled returns a one-byte BOOLEAN, which is why the return value is
        /// marshalled as U1 and not as a four-byte BOOL.
        /// </summary>
        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool EventProviderEnabled(long regHandle, byte level, ulong keyword);
    }
}
