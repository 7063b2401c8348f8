using System;
using System.Security.AccessControl;

using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Marshallers
{
    /// <summary>
    /// Custom marshaller that copies a managed security descriptor into native memory in its
    /// self-relative binary form. Only the managed-to-native direction is supported.
    /// </summary>
    public class SecurityDescriptorMarshaller : ICustomMarshaller<IntPtr, ObjectSecurity>
    {
        private readonly IMarshal _marshal;

        public SecurityDescriptorMarshaller(IMarshal marshal)
        {
            _marshal = marshal;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            throw new NotSupportedException();
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            // No descriptor maps to a null pointer, which native calls read as the default
            // security.
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }

            var descriptor = ((ObjectSecurity)managedObj).GetSecurityDescriptorBinaryForm();
            var native = _marshal.AllocHGlobal(descriptor.Length);
            _marshal.Copy(descriptor, 0, native, descriptor.Length);
            return native;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                _marshal.FreeHGlobal(pNativeData);
            }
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
