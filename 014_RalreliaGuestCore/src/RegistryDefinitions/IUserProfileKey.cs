/*
 * Disposable registry view holding an integer ALProfileCatalog and a string ProfileImagePath.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IUserProfileKey : IDisposable
    {
        int ALProfileCatalog { get; set; }

        string ProfileImagePath { get; set; }
    }
}
