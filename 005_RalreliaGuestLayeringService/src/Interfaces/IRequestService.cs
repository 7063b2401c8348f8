using Uni.Core.Base.Interfaces;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Starts the request of a user on this logical call context and tells which one runs.
    /// </summary>
    public interface IRequestService
    {
        /// <summary>
        /// Ends when the returned value is disposed, on the same logical call context.
        /// </summary>
        IDisposableValue<IRequestContext> Start(IWindowsIdentity user);

        /// <summary>
        /// Null when no request runs.
        /// </summary>
        IRequestContext Current { get; }
    }
}
