namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// HDX Direct version the stack reports on resume: 1 for an internal, 2 for an external direct
    /// connection.
    /// </summary>
    internal enum ICA_HDX_DIRECT_VERSION
    {
        Hdx_Direct_Version1 = 1,
        Hdx_Direct_Version2 = 2
    }
}
