namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    /// <summary>
    /// These values map to the OBJECT_INFORMATION_CLASS
    /// </summary>
    //// ReSharper disable once InconsistentNaming - this is the name of the Windows structure
    internal enum ObjectInformationClass
    {
        /// <summary>
        /// Basic object information.
        /// </summary>
        Basic = 0,

        /// <summary>
        /// Type information.
        /// </summary>
        Type = 2
    }
}
