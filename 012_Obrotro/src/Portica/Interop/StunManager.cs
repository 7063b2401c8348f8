using Obrotro.Diagnostics;
using System;
using System.Runtime.InteropServices;


namespace Obrotro.Portica.Interop
{
    
    // This class contains the sections of the Stun Manager DLL that need to be managed in the Pica Service
    // It's supported by StunManagerDll.cpp file, which implements the sections of StunManager which needs to be managed from Pica Service.
    // file changes should be compliant with stunwake/stund because they are shared by both - so ensure to point changes there as wells.
    static class StunManager
    {
        //Stun Manager
        const string StunManagerDll = "StunManagerDll.dll"; // Used to manage STUN manager tasks
        /// <summary>
        /// Process-wide state shared by every caller of this static class; access is not
        /// synchronised.
        /// </summary>
        private static StunManager.STUN_USER_CONTEXT _userContext;

        //End Stun Manager

        [DllImport(StunManagerDll, EntryPoint = "InitStunManagerDll")]
        extern public static UInt64 InitStunManagerDll(IntPtr UserCtx);

        [DllImport(StunManagerDll, EntryPoint = "CleanupStunManagerDll")]
        extern public static UInt64 CleanupStunManagerDll(IntPtr UserCtx);

        public static StunManager.STUN_USER_CONTEXT UserContext
        {
            get
            {
                return _userContext;
            }
            set
            {
                _userContext = value;
            }
        }

        /// <summary>
        /// Pack = 1 removes padding, so the native side must declare the same packed layout; any
        /// change in field order or array size breaks the native code that reads this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1 /* Byte */ )]
        public struct STUN_USER_CONTEXT
        {
            public IntPtr ListenerStackhandle;
            public IntPtr ConnectionStackhandle;
            public IntPtr DisconnectEvent;
            public IntPtr StunCleanupCompleteEvent;
            /// <summary>
            /// Fixed at 64 bytes inline; the managed array must hold exactly this many elements or
            /// marshalling fails.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public Byte[] StunGuid;
            public Byte PolicyFlags;
            public UInt32 version;
            public UInt64 socket;
            public Int32 privatePort;
            /// <summary>
            /// Inline 512-byte buffer, with the same exact-length rule.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public Byte[] username;
        }
    }
}
