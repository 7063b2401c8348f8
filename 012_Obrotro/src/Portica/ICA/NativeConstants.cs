namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Sizes of the driver's config blocks and the success status of the stack calls.
    /// </summary>
    internal static class NativeConstants
    {
        public const uint S_OK = 0;
        public const int MAX_PDCONFIG = ICA_CONST.MAX_PDCONFIG;
        public const int OEMID_LENGTH = 4;
    }
}
