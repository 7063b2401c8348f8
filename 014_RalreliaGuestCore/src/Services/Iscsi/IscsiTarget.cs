using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;

namespace Ralrelia.Guest.Core.Services.Iscsi
{
    /// <summary>
    /// A target this initiator is logged in to; LunMap gives the device path of each LUN of the
    /// session.
    /// </summary>
    internal class IscsiTarget : IIscsiTarget
    {
        private readonly IIscsiNativeMethods _nativeMethods;
        private readonly IReadOnlyDictionary<int, string> _errorMessageMap;
        private UniqueSessionId _sessionId;

        public IscsiTarget(UniqueSessionId sessionId, IIscsiNativeMethods nativeMethods, IReadOnlyDictionary<int, string> errorMessageMap)
        {
            _sessionId = sessionId;
            _nativeMethods = nativeMethods;
            _errorMessageMap = errorMessageMap;
        }

        public IReadOnlyDictionary<byte, string> LunMap => GetDevices().ToDictionary(d => d.ScsiAddress.Lun, d => d.LegacyName);

        private DeviceOnSession[] GetDevices()
        {
            uint count = 0;
            var devices = new DeviceOnSession[0];
            int result;
            // The first call learns how many devices there are; a device that appears in between
            // asks for one more round.
            while ((result = _nativeMethods.GetDevicesForIScsiSession(ref _sessionId, ref count, devices)) == NativeMethodLogger.ERROR_INSUFFICIENT_BUFFER)
            {
                devices = new DeviceOnSession[count];
            }

            if (result != 0)
            {
                throw _errorMessageMap.TryGetValue(result, out var message) ? new Win32Exception(result, message) : new Win32Exception(result);
            }

            return devices.Take((int)count).ToArray();
        }
    }
}
