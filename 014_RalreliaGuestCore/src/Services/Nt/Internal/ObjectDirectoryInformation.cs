namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the OBJECT_DIRECTORY_INFORMATION structure defined in the ntobapi.h file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ObjectDirectoryInformation
    {
        /// <summary>
        /// The name.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "These fields are only marshalled by native methods.")]
        public UnicodeString Name;

        /// <summary>
        /// The type name.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "These fields are only marshalled by native methods.")]
        public UnicodeString TypeName;
    }
}
