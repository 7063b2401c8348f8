/*
 * Contract for a status check that returns an integer code.
 */
namespace Ralrelia.Guest.LayeringInfo.Services.Interfaces
{
  public interface ILogonService
  {
    int CheckStatus();
  }
}
