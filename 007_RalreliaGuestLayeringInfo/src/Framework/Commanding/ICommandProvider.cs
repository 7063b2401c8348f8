/*
 * Exposes commands as a read-only map keyed by string.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public interface ICommandProvider
  {
    IReadOnlyDictionary<string, ICommand> Commands { get; }
  }
}
