/*
 * Declares the iSCSI initiator operations as an interface: adding and removing static targets,
 * logging in and out, naming the initiator, setting secrets, and querying targets, devices and
 * initiators. Most members return nothing. Each of the three int-returning members takes a size by
 * ref together with a buffer, so the status comes back to the caller, who can react to a buffer
 * that is too small.
 */
using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;

namespace Ralrelia.Guest.Core.Services.Iscsi.Native
{
    internal interface IIscsiNativeMethods
    {
        void AddIScsiStaticTarget(
            string targetName,
            string targetAlias,
            TargetFlags targetFlags,
            bool persist,
            TargetMapping targetMapping,
            ref LoginOptions loginOptions,
            ref TargetPortalGroup targetPortalGroup);

        void RemoveIScsiStaticTarget(string targetName);

        /// <summary>
        /// The session and connection ids come back through the outs; the session id is what
        /// LogoutIScsiTarget, GetDevicesForIScsiSession and IIscsiTargetFactory.Create later take.
        /// </summary>
        void LoginIScsiTarget(
            string targetName,
            bool isInformational,
            string initiatorInstance,
            uint initiatorPort,
            TargetPortal targetPortal,
            SecurityFlags securityFlags,
            TargetMapping mappings,
            ref LoginOptions options,
            int keySize,
            byte[] key,
            bool isPersistent,
            out UniqueSessionId sessionId,
            out UniqueConnectionId connectionId);

        void LogoutIScsiTarget(ref UniqueSessionId sessionId);

        void SetIScsiInitiatorNodeName(string name);

        /// <summary>
        /// bufferSize goes in as the capacity of buffer and comes back as the size written or
        /// needed, so a first call can size the buffer for a second.
        /// </summary>
        int GetIScsiTargetInformation(
            string targetName,
            string discoveryMechanism,
            TargetInformationClass infoClass,
            ref uint bufferSize,
            System.IntPtr buffer);

        /// <summary>
        /// deviceCount goes in as the length of devices and comes back as the number of devices
        /// filled or needed.
        /// </summary>
        int GetDevicesForIScsiSession(
            ref UniqueSessionId sessionId,
            ref uint deviceCount,
            DeviceOnSession[] devices);

        void SetIScsiInitiatorCHAPSharedSecret(uint length, byte[] secret);

        void SetIScsiIKEInfo(string initiatorName, uint initiatorPort, IkeAuthenticationPreSharedKey authInfo, bool persist);

        int ReportIScsiInitiatorList(ref int length, char[] buffer);
    }
}
