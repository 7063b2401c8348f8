/*
 * Contract for a font status check that returns no result.
 */
namespace Ralrelia.Guest.LayeringInfo.Services.Interfaces
{
  public interface IUserFontService
  {
    void CheckStatus();
  }
}
