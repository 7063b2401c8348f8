/*
 * Method attribute with an optional Name and the name of a predicate method for CanExecute.
 */
using System;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  [AttributeUsage(AttributeTargets.Method)]
  public class CommandAttribute : Attribute, ICommandAttribute
  {
    public string Name { get; set; }
    public string CanExecute { get; set; }
  }
}
