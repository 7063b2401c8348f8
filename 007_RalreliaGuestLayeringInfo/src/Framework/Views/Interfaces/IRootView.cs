/*
 * Top-level view contract: show non-modally as a Task, show modally with a nullable result, or
 * close with a result.
 */
using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces
{
  public interface IRootView
  {
    Task Show(IRootView owner);
    bool? ShowModal(IRootView owner);
    void Close(bool? result);
  }
}
