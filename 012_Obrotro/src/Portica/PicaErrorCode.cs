using Obrotro.Portica.Configuration;

namespace Obrotro.Portica
{
    /// <summary>
    /// The configuration manager's result codes under the names the FSM tests them by.
    /// </summary>
    internal static class PicaErrorCode
    {
        public const Status PicaErrorCode_Success = Status.Success;
    }
}
