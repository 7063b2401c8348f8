namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Winsock address families, as the first byte of an ICA_STACK_ADDRESS carries them.
    /// </summary>
    internal static class NativeMethods
    {
        public const byte AF_INET = 2;
        public const byte AF_INET6 = 23;
    }
}
