/*
 * Attribute holding a command type and a command name, both fixed at construction. An optional
 * predicate method name is set in the attribute usage.
 */
using System;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public class RoutedCommandAttribute : Attribute, ICommandAttribute
  {
    public RoutedCommandAttribute(Type commandClass, string commandName)
    {
      CommandClass = commandClass;
      CommandName = commandName;
    }

    public Type CommandClass { get; }
    public string CommandName { get; }
    public string CanExecute { get; set; }
  }
}
