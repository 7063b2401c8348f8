/*
 * Gives read and write access to one integer, SetupCompletedSuccessfully, and is disposable.
 */
using System;

namespace Ralrelia.Guest.Core.Services
{
    public interface IWindowsSearchSettings : IDisposable
    {
        int SetupCompletedSuccessfully { get; set; }
    }
}
