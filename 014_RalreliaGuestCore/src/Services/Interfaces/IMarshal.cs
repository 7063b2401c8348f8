/*
 * Offers the static Marshal operations, under the same names and parameters, as instance methods
 * that callers can receive as a dependency. By the rules of the methods it mirrors, each
 * allocation needs its matching release: AllocCoTaskMem with FreeCoTaskMem, AllocHGlobal and the
 * StringToHGlobal calls with FreeHGlobal, and pointers from GetIUnknownForObject or QueryInterface
 * with Release.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IMarshal
    {
        Exception GetExceptionForHR(int hr);
        int ReadInt32(IntPtr ptr);
        long ReadInt64(IntPtr ptr);
        IntPtr ReadIntPtr(IntPtr ptr);
        IntPtr AllocCoTaskMem(int cb);
        void FreeCoTaskMem(IntPtr ptr);
        object PtrToStructure(IntPtr ptr, Type structureType);
        T PtrToStructure<T>(IntPtr ptr);
        void DestroyStructure(IntPtr ptr, Type structureType);
        object GetObjectForIUnknown(IntPtr pUnk);
        int ReleaseComObject(object o);
        IntPtr GetIUnknownForObject(object o);
        int Release(IntPtr pUnk);
        int QueryInterface(IntPtr pUnk, ref Guid iid, out IntPtr ppv);
        IntPtr AllocHGlobal(int cb);
        void FreeHGlobal(IntPtr hglobal);
        void Copy(byte[] source, int startIndex, IntPtr destination, int length);
        void Copy(IntPtr source, byte[] destination, int startIndex, int length);
        void StructureToPtr(object structure, IntPtr ptr, bool fDeleteOld);
        string PtrToStringUni(IntPtr ptr);
        string PtrToStringUni(IntPtr ptr, int length);
        int SizeOf(Type type);
        IntPtr StringToHGlobalUni(string s);
        IntPtr StringToHGlobalAuto(string s);
        /// <summary>
        /// The value is only meaningful straight after a native call declared with SetLastError,
        /// before any other such call replaces it.
        /// </summary>
        int GetLastWin32Error();
        bool IsComObject(object obj);
    }
}
