namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This struct maps to the OBJECT_ATTRIBUTES structure defined in the ntdef.h file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ObjectAttributes
    {
        /// <summary>
        /// The size of the structure in bytes.
        /// </summary>
        public int Length;

        /// <summary>
        /// The directory the name is relative to, or zero for a full path.
        /// </summary>
        public IntPtr RootDirectory;

        /// <summary>
        /// A pointer to the UNICODE_STRING with the object's name.
        /// </summary>
        public IntPtr ObjectName;

        /// <summary>
        /// The attribute options.
        /// </summary>
        public ObjectAttributeOptions Attributes;

        /// <summary>
        /// The security descriptor, or zero.
        /// </summary>
        public IntPtr SecurityDescriptor;

        /// <summary>
        /// The security quality of service, or zero.
        /// </summary>
        public IntPtr SecurityQualityOfService;
    }
}
