namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;

    /// <summary>
    /// This attribute is to be used on AAL methods to mark that a specific error code is allowed.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1019:DefineAccessorsForAttributeArguments", Justification = "This attribute is only used by AAL")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal class AllowedErrorAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AllowedErrorAttribute" /> class.
        /// </summary>
        /// <param name="allowedError">The allowed error code.</param>
        public AllowedErrorAttribute(int allowedError)
        {
        }
    }
}
