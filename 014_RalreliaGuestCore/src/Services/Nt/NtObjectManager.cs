namespace Ralrelia.Guest.Core.Services.Nt
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Ralrelia.Guest.Core.Services.Nt.Internal;

    /// <summary>
    /// Reads the NT object namespace through ntdll. Win32 device paths (\\?\X, \\.\X) are looked
    /// up as \??\X, and \??\GLOBALROOT\X as \X.
    /// </summary>
    internal class NtObjectManager : INtObjectManager
    {
        private const int BufferSize = 4096;
        /// <summary>
        /// This is the SYMBOLIC_LINK_QUERY access right, the only access the target lookup needs.
        /// </summary>
        private const int SymbolicLinkQuery = 1;
        private const string SymbolicLinkType = "SymbolicLink";
        /// <summary>
        /// STATUS_INFO_LENGTH_MISMATCH. Together with buffer-too-small and overflow, it makes
        /// WithBuffer retry with the size the query reports.
        /// </summary>
        private const int InfoLengthMismatch = unchecked((int)0xC0000004);

        private readonly INtNativeMethods _nativeMethods;

        public NtObjectManager(INtNativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public IEnumerable<NtObjectInfo> EnumerateDirectory(string path)
        {
            // A missing directory throws rather than yielding an empty list.
            var entries = TryListDirectory(ToNtPath(path)) ?? throw new DirectoryNotFoundException($"No object directory '{path}'.");
            // ToList resolves every link target here, so a failing lookup throws from this call
            // and not later during enumeration.
            return entries.Select(WithLinkTarget).ToList();
        }

        public string GetObjectType(SafeHandle handle)
        {
            return WithBuffer((buffer, size) =>
            {
                var status = _nativeMethods.NtQueryObject(handle, ObjectInformationClass.Type, buffer, size, out var needed);
                return (status, needed, () => ((UnicodeString)Marshal.PtrToStructure(buffer, typeof(UnicodeString))).ToString());
            });
        }

        public NtObjectInfo GetObjectInfo(string path)
        {
            return TryGetObjectInfo(path) ?? throw new FileNotFoundException($"No object '{path}' in the NT namespace.", path);
        }

        public NtObjectInfo TryGetObjectInfo(string path)
        {
            var ntPath = ToNtPath(path);
            // Example: \Device\X splits into directory \Device and name X. \Device splits at 0
            // into the root \ and name Device. A path with no backslash is looked up in the root.
            var split = ntPath.LastIndexOf('\\');
            var name = ntPath.Substring(split + 1);
            var entry = TryListDirectory(split > 0 ? ntPath.Substring(0, split) : @"\")
                ?.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : WithLinkTarget(entry);
        }

        public string GetSymLinkTarget(string path)
        {
            SafeHandle link;
            // The name's native memory is needed only for the open, so it is freed before the link
            // is queried.
            using (var attributes = new NativeObjectAttributes(ToNtPath(path)))
            {
                _nativeMethods.NtOpenSymbolicLinkObject(out link, SymbolicLinkQuery, ref attributes.Value);
            }

            using (link)
            {
                return WithBuffer((buffer, size) =>
                {
                    var target = new UnicodeString {Buffer = buffer, MaximumLength = (ushort)size};
                    var status = _nativeMethods.NtQuerySymbolicLinkObject(link, ref target, out var needed);
                    return (status, (int)needed, () => target.ToString());
                });
            }
        }

        private static string ToNtPath(string path)
        {
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                // \\?\C: and \\.\C: both become \??\C:. Only the four-character prefix is
                // replaced.
                path = @"\??\" + path.Substring(4);
            }

            const string globalRoot = @"\??\GLOBALROOT";
            // Example: \??\GLOBALROOT\Device\X becomes \Device\X. The prefix test ignores case.
            return path.StartsWith(globalRoot, StringComparison.OrdinalIgnoreCase) ? path.Substring(globalRoot.Length) : path;
        }

        private NtObjectInfo WithLinkTarget(NtObjectInfo entry)
        {
            // Each symbolic link's target takes its own open and query.
            entry.LinkTarget = entry.TypeName == SymbolicLinkType ? GetSymLinkTarget(entry.FullPath) : null;
            return entry;
        }

        /// <summary>
        /// Lists a directory's entries without their link targets; null when there is no such
        /// directory.
        /// </summary>
        private List<NtObjectInfo> TryListDirectory(string directory)
        {
            SafeHandle handle;
            using (var attributes = new NativeObjectAttributes(directory))
            {
                _nativeMethods.NtOpenDirectoryObject(out handle, (int)NtDirectoryAccess.Query, ref attributes.Value);
            }

            using (handle)
            {
                // A missing directory gives a null or invalid handle here, which callers turn into
                // null.
                if (handle == null || handle.IsInvalid)
                {
                    return null;
                }

                var entries = new List<NtObjectInfo>();
                var buffer = Marshal.AllocHGlobal(BufferSize);
                try
                {
                    var context = 0;
                    int status;
                    do
                    {
                        // Each call fills the buffer with as many entries as fit, ending with an
                        // empty one; MoreEntries asks for another call.
                        status = _nativeMethods.NtQueryDirectoryObject(handle, buffer, BufferSize, false, entries.Count == 0, ref context, out _);
                        // NoMoreEntries ends the listing, including when the directory is empty on
                        // the first call.
                        if (status == NtStatus.NoMoreEntries)
                        {
                            break;
                        }

                        ThrowOnError(status);
                        // The entries lie one after another as an array, and an entry with a null
                        // name buffer marks the end.
                        for (var item = buffer;; item += Marshal.SizeOf(typeof(ObjectDirectoryInformation)))
                        {
                            var info = (ObjectDirectoryInformation)Marshal.PtrToStructure(item, typeof(ObjectDirectoryInformation));
                            if (info.Name.Buffer == IntPtr.Zero)
                            {
                                break;
                            }

                            var name = info.Name.ToString();
                            entries.Add(new NtObjectInfo
                            {
                                Name = name,
                                TypeName = info.TypeName.ToString(),
                                FullPath = directory.TrimEnd('\\') + @"\" + name
                            });
                        }
                    } while (status == NtStatus.MoreEntries);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }

                return entries;
            }
        }

        /// <summary>
        /// Runs a query into a native buffer, again with a larger one while the query reports the
        /// buffer too small, and reads the result before the buffer is freed.
        /// </summary>
        private string WithBuffer(Func<IntPtr, int, (int Status, int Needed, Func<string> Read)> query)
        {
            var size = BufferSize;
            while (true)
            {
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    var (status, needed, read) = query(buffer, size);
                    // The query is retried only when it reports a larger size. A too-small status
                    // with needed <= size falls through and is thrown below.
                    if (needed > size && (status == NtStatus.BufferTooSmall || status == NtStatus.BufferOverflow || status == InfoLengthMismatch))
                    {
                        size = needed;
                        continue;
                    }

                    ThrowOnError(status);
                    // read runs before the finally block frees the buffer its result points into.
                    return read();
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        private void ThrowOnError(int status)
        {
            // Only non-negative statuses pass. Warning codes such as buffer overflow have the high
            // bit set, so they throw too.
            if (status < 0)
            {
                throw new Win32Exception(_nativeMethods.RtlNtStatusToDosError(status));
            }
        }

        /// <summary>
        /// OBJECT_ATTRIBUTES naming a path, with the UNICODE_STRING it points to kept in native
        /// memory until disposed.
        /// </summary>
        private sealed class NativeObjectAttributes : IDisposable
        {
            public ObjectAttributes Value;

            public NativeObjectAttributes(string path)
            {
                var name = new UnicodeString
                {
                    Buffer = Marshal.StringToHGlobalUni(path),
                    Length = (ushort)(path.Length * 2),
                    MaximumLength = (ushort)(path.Length * 2 + 2)
                };
                Value = new ObjectAttributes
                {
                    Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                    ObjectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString))),
                    Attributes = ObjectAttributeOptions.CaseInsensitive
                };
                // fDeleteOld is false because the target memory was just allocated and holds
                // nothing to free.
                Marshal.StructureToPtr(name, Value.ObjectName, false);
            }

            public void Dispose()
            {
                // The string pointer is read back from native memory, because only Value still
                // holds it.
                var name = (UnicodeString)Marshal.PtrToStructure(Value.ObjectName, typeof(UnicodeString));
                Marshal.FreeHGlobal(name.Buffer);
                Marshal.FreeHGlobal(Value.ObjectName);
            }
        }
    }
}
