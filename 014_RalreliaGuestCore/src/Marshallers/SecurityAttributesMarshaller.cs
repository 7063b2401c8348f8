/*
 * Marshals managed SecurityAttributes into an unmanaged NativeSecurityAttributes block, in the
 * managed-to-native direction only. The security descriptor is first marshalled through the
 * injected ObjectSecurity marshaller. The structure is then written into memory from AllocHGlobal,
 * and its pointer is returned. CleanUpNativeData undoes both steps. The other conversion and size
 * members throw NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Marshallers
{
    public class SecurityAttributesMarshaller : ICustomMarshaller<NativeSecurityAttributes, SecurityAttributes>,
        ICustomMarshaler
    {
        /// <summary>
        /// Allocation and structure copying go through IMarshal.
        /// </summary>
        private readonly IMarshal _marshal;
        /// <summary>
        /// Produces, and later releases, the native security descriptor that the structure points
        /// to.
        /// </summary>
        private readonly ICustomMarshaller<IntPtr, ObjectSecurity> _securityMarshaller;

        public SecurityAttributesMarshaller(IMarshal marshal, ICustomMarshaller<IntPtr, ObjectSecurity> securityMarshaller)
        {
            _marshal = marshal;
            _securityMarshaller = securityMarshaller;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            throw new NotSupportedException();
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            // Null maps to a null pointer, which CleanUpNativeData in turn treats as nothing to
            // release.
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }

            // Any object that is not SecurityAttributes throws InvalidCastException here.
            var desiredAttributes = (SecurityAttributes)managedObj;

            // RollBackWith pairs the descriptor with its cleanup until Commit is called.
            using (var securityLocation = _securityMarshaller.MarshalManagedToNative(desiredAttributes.SecurityDescriptor)
                .RollBackWith(_securityMarshaller.CleanUpNativeData))
            {
                var data = new NativeSecurityAttributes
                {
                    bInheritHandle = desiredAttributes.InheritHandle,
                    lpSecurityDescriptor = securityLocation.Value
                };

                // The block size comes from NativeSecurityAttributes.Size and is paired with
                // FreeHGlobal in the same way.
                using (var requestedMemory = _marshal.AllocHGlobal((int)NativeSecurityAttributes.Size).RollBackWith(_marshal.FreeHGlobal))
                {
                    // fDeleteOld is false because the block is fresh and holds no structure to
                    // release.
                    _marshal.StructureToPtr(data, requestedMemory.Value, false);
                    // Both allocations are committed only after the structure is written, so a
                    // failure before this point leaves each one with its paired release.
                    securityLocation.Commit();
                    return requestedMemory.Commit();
                }
            }
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
            {
                return;
            }

            // The descriptor pointer is read back out of the block first, since it can't be
            // reached once the block is freed.
            var nativeAttributes = (NativeSecurityAttributes)_marshal.PtrToStructure(pNativeData, typeof(NativeSecurityAttributes));
            _securityMarshaller.CleanUpNativeData(nativeAttributes.lpSecurityDescriptor);
            _marshal.FreeHGlobal(pNativeData);
        }

        public void CleanUpManagedData(object managedObj)
        {
            throw new NotSupportedException();
        }

        public int GetNativeDataSize()
        {
            throw new NotSupportedException();
        }
    }
}
