/*
 * Adapts an ICustomMarshaller<TNative, TManaged> from the container to the runtime's
 * ICustomMarshaler. The runtime calls the static GetInstance with the MarshalAs cookie. That
 * resolves the marshaller through DI: by name when a cookie is given, and as the default component
 * otherwise. Every instance member forwards to the resolved marshaller, and the finalizer hands it
 * back to the container.
 */
using System;
using System.Runtime.InteropServices;

using Uni.Core.Adapters.ioc;

using Ralrelia.Guest.Core.Marshallers.Interfaces;

namespace Ralrelia.Guest.Core.Marshallers
{
    public class WindsorCustomMarshaller<TNative, TManaged> : ICustomMarshaler
        where TManaged : class
    {
        private readonly ICustomMarshaller<TNative, TManaged> _marshaller;

        /// <summary>
        /// A null or empty cookie resolves the default component; a cookie of "x" resolves the
        /// component named "x".
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return new WindsorCustomMarshaller<TNative, TManaged>(string.IsNullOrEmpty(cookie)
                ? DI.Resolve<ICustomMarshaller<TNative, TManaged>>()
                : DI.Resolve<ICustomMarshaller<TNative, TManaged>>(cookie));
        }

        public WindsorCustomMarshaller(ICustomMarshaller<TNative, TManaged> marshaller)
        {
            _marshaller = marshaller;
        }

        /// <summary>
        /// Releases the resolved marshaller through DI.Release when this wrapper is finalized; this
        /// runs on the finalizer thread.
        /// </summary>
        ~WindsorCustomMarshaller()
        {
            DI.Release(_marshaller);
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return _marshaller.MarshalNativeToManaged(pNativeData);
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            return _marshaller.MarshalManagedToNative(managedObj);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            _marshaller.CleanUpNativeData(pNativeData);
        }

        public void CleanUpManagedData(object managedObj)
        {
            _marshaller.CleanUpManagedData(managedObj);
        }

        public int GetNativeDataSize()
        {
            return _marshaller.GetNativeDataSize();
        }
    }
}
