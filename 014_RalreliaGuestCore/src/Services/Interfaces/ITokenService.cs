/*
 * Enables privileges on a token, either the required set or one privilege named by its friendly
 * name.
 */
namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface ITokenService
    {
        void EnableRequiredPrivileges();

        void EnableTokenPrivileges(string privilegeFriendlyName);
    }
}
