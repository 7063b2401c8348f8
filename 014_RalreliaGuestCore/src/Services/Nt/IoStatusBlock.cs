namespace Ralrelia.Guest.Core.Services.Nt
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native method structure. 
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    //// ReSharper disable once InconsistentNaming - this name is the name the Windows structure
    public struct IoStatusBlock
    {
        /// <summary>
        /// The status.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is only used by native methods.")]
        public IntPtr Status;

        /// <summary>
        /// The information.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is only used by native methods.")]
        public IntPtr Information;
    }
}
