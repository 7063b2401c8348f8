/*
 * Shorthand for a RoutedCommandAttribute whose command type is fixed to ApplicationCommands. For
 * example, [ApplicationCommand("Copy")] stores typeof(ApplicationCommands) and "Copy".
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  [ExcludeFromCodeCoverage]
  public class ApplicationCommandAttribute : RoutedCommandAttribute
  {
    public ApplicationCommandAttribute(string commandName)
      : base(typeof (ApplicationCommands), commandName)
    {
    }
  }
}
