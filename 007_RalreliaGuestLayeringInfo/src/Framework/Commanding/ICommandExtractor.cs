/*
 * Contract for reflection-based command extraction. The key type is chosen per call, so keys can
 * be any value derived from the attribute and the method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public interface ICommandExtractor<out TAttribute>
    where TAttribute : Attribute, ICommandAttribute
  {
    IDictionary<TKey, ICommand> ExtractCommands<TKey>(object target, Func<TAttribute, MethodInfo, TKey> keyExtractor);
  }
}
