/*
 * Gathers native declarations and constants for loading, registering and unregistering COM type
 * libraries. Both imports use PreserveSig = false, so a failing HRESULT from oleaut32 surfaces as
 * an exception instead of a return value.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Obrotro.Portica.ComServer
{
    /// <summary>
    /// Call support methods for reducing the work done on the COM methods.
    /// </summary>
    public static class ComCallHelpers
    {
        public const int aclRevision = 2;

        #region NativeMethods

        internal static class NativeMethods
        {
            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void LoadTypeLibEx([MarshalAs(UnmanagedType.BStr)]string fullPath, int registerKind, [MarshalAs(UnmanagedType.Interface)] out ITypeLib typeLibrary);

            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void UnRegisterTypeLib(ref Guid tlbId, Int16 versionMajor, Int16 versionMinor, int localeId, System.Runtime.InteropServices.ComTypes.SYSKIND systemKind);
        }
        #endregion

        #region HResult

        internal class HResult
        {
            /// <summary>
            /// The private constructor keeps this constant holder from being instantiated.
            /// </summary>
            private HResult()
            {
            }

            public const int S_Ok = 0x00000000;
        }

        #endregion

        /// <summary>
        /// Passed as registerKind to LoadTypeLibEx. Oleaut32 treats 1 as the register option, so
        /// loading also registers the library.
        /// </summary>
        internal const int registerKindRegister = 1;
    }
}
