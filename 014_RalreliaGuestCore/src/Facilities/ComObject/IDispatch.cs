/*
 * Managed declaration of COM IDispatch as an IUnknown-based interface, so its slots follow
 * declaration order.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Ralrelia.Guest.Core.Facilities.ComObject
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00020400-0000-0000-C000-000000000046")]
    internal interface IDispatch
    {
        /// <summary>
        /// With PreserveSig the HRESULT is returned directly instead of being raised, as it is for
        /// GetTypeInfo.
        /// </summary>
        [PreserveSig]
        int GetTypeInfoCount(out int typeInfoCount);

        ITypeInfo GetTypeInfo(int typeInfoIndex, int lcid);

        [PreserveSig]
        int GetDispId(ref Guid riid, ref string name, int nameCount, int lcid, out int dispId);

        [Obsolete("This method definition isn't right and will blow up if used at runtime")]
        void Invoke(int dispId, ref Guid riid, int lcid, short flags, ref System.Runtime.InteropServices.ComTypes.DISPPARAMS dispParams, out object result, out System.Runtime.InteropServices.ComTypes.EXCEPINFO exInfo, out int argErr);
    }
}
