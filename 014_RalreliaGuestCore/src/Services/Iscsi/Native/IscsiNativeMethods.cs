/*
 * P/Invoke declarations into Iscsidsc.dll, all with Unicode strings, whose names and parameter
 * lists line up with IIscsiNativeMethods. Every one returns an int status, 0 on success or an
 * error code, instead of a BOOL, which is why none sets SetLastError. Where IIscsiNativeMethods
 * returns void, that status is the only place a failure shows up, so it has to be checked. The ref
 * and out structures follow the native layouts, and the attributes fix which way each buffer is
 * copied across the call.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;

namespace Ralrelia.Guest.Core.Services.Iscsi.Native
{
    internal static class IscsiNativeMethods
    {
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int AddIScsiStaticTarget(
            string targetName,
            string targetAlias,
            TargetFlags targetFlags,
            bool persist,
            TargetMapping targetMapping,
            [In] ref LoginOptions loginOptions,
            [In] ref TargetPortalGroup targetPortalGroup);
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int RemoveIScsiStaticTarget(string targetName);

        /// <summary>
        /// key is sent as a plain byte array with keySize giving its length in bytes; the login
        /// fills sessionId and connectionId only when the status is 0.
        /// </summary>
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int LoginIScsiTarget(
            string targetName,
            bool isInformational,
            string initiatorInstance,
            uint initiatorPort,
            TargetPortal targetPortal,
            SecurityFlags securityFlags,
            TargetMapping mappings,
            [In] ref LoginOptions options,
            int keySize,
            [MarshalAs(UnmanagedType.LPArray)] byte[] key,
            bool isPersistent,
            out UniqueSessionId sessionId,
            out UniqueConnectionId connectionId);

        /// <summary>
        /// [In] ref passes the session id by address without copying anything back into it.
        /// </summary>
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int LogoutIScsiTarget([In] ref UniqueSessionId sessionId);

        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int SetIScsiInitiatorNodeName(string name);

        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int GetIScsiTargetInformation(
            string targetName,
            string discoveryMechanism,
            TargetInformationClass infoClass,
            ref uint bufferSize,
            IntPtr buffer);

        /// <summary>
        /// SizeParamIndex = 1 points at deviceCount, the second parameter counting from zero, so
        /// the marshaller uses that count for the array's length; [Out] copies the elements the
        /// native side filled back into devices.
        /// </summary>
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int GetDevicesForIScsiSession(
            [In] ref UniqueSessionId sessionId,
            ref uint deviceCount,
            [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] DeviceOnSession[] devices);

        /// <summary>
        /// The secret goes across as raw bytes, with length giving how many of them to use.
        /// </summary>
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int SetIScsiInitiatorCHAPSharedSecret(uint length, byte[] secret);

        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int SetIScsiIKEInfo(string initiatorName, uint initiatorPort, [In] IkeAuthenticationPreSharedKey authInfo, bool persist);

        /// <summary>
        /// length counts characters in buffer, and [Out] copies the characters written back into
        /// the managed array.
        /// </summary>
        [DllImport("Iscsidsc.dll", CharSet = CharSet.Unicode)]
        public static extern int ReportIScsiInitiatorList(ref int length, [Out] char[] buffer);
    }
}
