/*
 * Declares Win32 shell, user and GDI imports in LayerInfoNativeMethods, the
 * ILayerInfoNativeMethods interface with the same operations for substitution, and the flag enums
 * they take. The interface versions of SHGetDesktopFolder and SHGetIDListFromObject return void,
 * while the imports return an HRESULT int. An implementation therefore has to decide what to do
 * with that result. An ID list from SHGetIDListFromObject is allocated by the shell and is
 * released with ILFree.
 */
using System;

namespace Ralrelia.Guest.LayeringInfo.Framework.Services
{
  public interface ILayerInfoNativeMethods
  {
    /// <summary>
    /// The result packs the horizontal dialog base unit in the low word and the vertical one in the
    /// high word.
    /// </summary>
    int GetDialogBaseUnits();
    void SHChangeNotify(ShChangeNotifyEvents eventId, ShChangeNotifyFlags flags, IntPtr item1, IntPtr item2);
    
    void SHGetDesktopFolder(out object shellFolder); 
    void SHGetIDListFromObject(object shellFolder, out IntPtr idList);
    void ILFree(IntPtr idList);

    /// <summary>
    /// A zero return means failure or timeout. The message's own result comes back through the out
    /// parameter, and the timeout is in milliseconds.
    /// </summary>
    IntPtr SendMessageTimeout(IntPtr windowHandle, uint msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags flags, uint timeout, out IntPtr result);
    IntPtr GetShellWindow();

    /// <summary>
    /// Returns the number of fonts added, or zero on failure.
    /// </summary>
    int AddFontResource(string lpFileName);
  }


  public static class LayerInfoNativeMethods
  {
    [System.Runtime.InteropServices.DllImport("User32.dll")]
    public static extern int GetDialogBaseUnits();

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHChangeNotify", ExactSpelling = true)]
    public static extern void SHChangeNotify(ShChangeNotifyEvents eventId, ShChangeNotifyFlags flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Marshalled as IUnknown, so the desktop shell folder comes back as an untyped COM object.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetDesktopFolder", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static extern int SHGetDesktopFolder([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object shellFolder);  

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetIDListFromObject", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static extern int SHGetIDListFromObject([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object shellFolder, out IntPtr idList);

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "ILFree", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static extern void ILFree(IntPtr idList);

    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error after a zero
    /// return.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SendMessageTimeout(IntPtr windowHandle, uint msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags flags, uint timeout, out IntPtr result);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetShellWindow", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public static extern IntPtr GetShellWindow();

    /// <summary>
    /// CharSet.Unicode binds the wide-character AddFontResourceW export, because ExactSpelling is
    /// not set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int AddFontResource(string lpFileName);
  }

  // http://www.pinvoke.net/default.aspx/shell32/SHChangeNotify.html
  [Flags]
  public enum ShChangeNotifyEvents
  {
    /// <summary>
    /// 0x80000000 does not fit in int, so unchecked reinterprets it as the sign bit. AllEvents
    /// covers every other bit.
    /// </summary>
    Interrupt = unchecked((int)(0x80000000)),
    AllEvents = unchecked((int)(0x7FFFFFFF)),
    AssocChanged = (0x08000000),
    Attributes = (0x00000800),
    Create = (0x00000002),
    Delete = (0x00000004),
    DriveAdd = (0x00000100),
    DriveAddGui = (0x00010000),
    DriveRemoved = (0x00000080),
    ExtendedEvent = (0x04000000),
    FreeSpace = (0x00040000),
    MediaInserted = (0x00000020),
    MediaRemoved = (0x00000040),
    MakeDirectory = (0x00000008),
    NetShare = (0x00000200),
    NetUnshare = (0x00000400),
    RenameFolder = (0x00020000),
    RenameItem = (0x00000001),
    RemoveDirectory = (0x00000010),
    ServerDisconnect = (0x00004000),
    UpdateDirectory = (0x00001000),
    UpdateImage = (0x00008000),
    UpdateItem = (0x00002000),
    /// <summary>
    /// Combination of RenameItem, Create, Delete, MakeDirectory, RemoveDirectory, Attributes,
    /// UpdateDirectory, UpdateItem and RenameFolder.
    /// </summary>
    DiskEvents = (0x0002381F),
    /// <summary>
    /// Combination of MediaInserted, MediaRemoved, DriveRemoved, DriveAdd, UpdateImage,
    /// DriveAddGui, FreeSpace, ExtendedEvent and AssocChanged.
    /// </summary>
    GlobalEvents = (0x0C0581E0)  
  }

  [Flags]
  public enum ShChangeNotifyFlags
  {
    /// <summary>
    /// The low byte masked by Type holds a single item-type value, not independent bits; IdList is
    /// zero and DWord is 3. Combine one of these values with Flush, FlushNoWait or NotifyRecursive.
    /// For example, PathW | Flush is 0x1005, and FlushNoWait already contains the Flush bit.
    /// </summary>
    DWord = 0x0003,
    IdList = 0x0000,
    PathA = 0x0001,
    PrinterA = 0x0002,
    PathW = 0x0005,
    PrinterW = 0x0006,
    Flush = 0x1000,
    FlushNoWait = 0x3000,
    NotifyRecursive = 0x10000,
    Type = 0x00FF
  }

  [Flags]
  public enum SendMessageTimeoutFlags : uint
  {
    Normal = 0x0,
    Block = 0x1,
    AbortIfHung = 0x2,
    NoTimeoutIfNotHung = 0x8,
    ErrorOnExit = 0x20
  }
}
