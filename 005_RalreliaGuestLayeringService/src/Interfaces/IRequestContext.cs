using System;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The request running on this logical call context: whom it serves, and how to run code as
    /// that user.
    /// </summary>
    public interface IRequestContext
    {
        IWindowsId User { get; }

        T AsUser<T>(Func<T> func);

        /// <summary>
        /// Runs what touches application layers: as the user, or as the service itself where the
        /// settings ask for that.
        /// </summary>
        T AsAppUser<T>(Func<T> func);

        T AsConfigUser<T>(Func<T> func);
    }
}
