namespace Obrotro.Portica.Base
{
    /// <summary>
    /// .NET counterpart of OBROTRO_IFACE_IID_INT_AS_UUID C/C++ interface.
    /// </summary>
    public interface IIntValue
    {
        /// <summary>
        /// Gets the integer value.
        /// </summary>
        int Value
        {
            // Read-only; implementers expose just the one integer.
            get;
        }
    }
}
