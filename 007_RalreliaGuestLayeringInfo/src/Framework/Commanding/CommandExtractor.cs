/*
 * Turns attributed instance methods of an object into ICommand instances through reflection.
 * ExtractCommands finds every public or non-public instance method that carries TAttribute.
 * CreateCommand checks the method's signature and pairs it with the optional predicate named by
 * the attribute's CanExecute. Both are bound to the target as delegates and wrapped in an
 * AdHocCommand. The caller's keyExtractor builds each dictionary key from the attribute and the
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Uni.Core.Base.Extensions;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public class CommandExtractor<TAttribute> : ICommandExtractor<TAttribute> where TAttribute : Attribute, ICommandAttribute
  {
    public IDictionary<TKey, ICommand> ExtractCommands<TKey>(object target, Func<TAttribute, MethodInfo, TKey> keyExtractor)
    {
      return ExtractCommands(target.GetType(), target, keyExtractor);
    }

    // For testability
    internal virtual IDictionary<TKey, ICommand> ExtractCommands<TKey>(Type type, object target, Func<TAttribute, MethodInfo, TKey> keyExtractor)
    {
      // ToDictionary throws ArgumentException when two methods produce the same key, and
      // ArgumentNullException on a null key. Any invalid method aborts the whole extraction.
      return type
        .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Select(m => new {m, a = m.GetCustomAttribute<TAttribute>()})
        .Where(a => a.a != null)
        .Select(a => new {a.m, a.a})
        .ToDictionary(x => keyExtractor(x.a, x.m), x => CreateCommand(target, x.m, x.a));
    }

    private ICommand CreateCommand(object target, MethodInfo method, TAttribute attribute)
    {
      // Signature rules: a void return, and either no parameters or exactly one of type object.
      // For example, void Save() takes the no-parameter path and void Open(object p) the parameter
      // path, while void Open(string p) or int Save() throws.
      if (method.ReturnType != typeof (void))
        throw new ArgumentException("Command method " + method.Name + " must have a void return type.");

      var parameterInfos = method.GetParameters();

      if (parameterInfos.Length == 0)
        return CreateCommandNoParam(target, method, attribute);

      if (parameterInfos.Length > 1 || parameterInfos[0].ParameterType != typeof (object))
        throw new ArgumentException("Command method " + method.Name + " can only have up to 1 parameter, which must be of type object.");

      return CreateCommandWithParam(target, method, attribute);
    }

    private ICommand CreateCommandNoParam(object target, MethodInfo method, TAttribute attribute)
    {
      var canExecuteMethod = GetCanExecuteMethod(method, attribute.CanExecute);

      return new AdHocCommand(
        GetDelegate<Action>(target, method),
        canExecuteMethod != null ? GetDelegate<Func<bool>>(target, canExecuteMethod) : null);
    }

    private ICommand CreateCommandWithParam(object target, MethodInfo method, TAttribute attribute)
    {
      var canExecuteMethod = GetCanExecuteMethod(method, attribute.CanExecute);

      return new AdHocCommand(
        GetDelegate<Action<object>>(target, method),
        canExecuteMethod != null ? GetDelegate<Func<object, bool>>(target, canExecuteMethod) : null);
    }

    private MethodInfo GetCanExecuteMethod(MethodInfo executeMethod, string name)
    {
      if (name != null)
      {
        var parameterTypes = executeMethod.GetParameters().Select(x => x.ParameterType).ToArray();
        // The predicate is looked up on the declaring type with the same parameter types as the
        // execute method. So Save() pairs with bool CanSave(), and Open(object) pairs with bool
        // CanOpen(object).
        var canExecuteMethod = executeMethod.DeclaringType.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
        // A missing method gives a null ReturnType through ?., and a non-bool method fails the
        // same check. Both cases throw with the expected signature in the message.
        if (canExecuteMethod?.ReturnType != typeof (bool))
          throw new ArgumentException($"Could not find method 'bool {name}({parameterTypes.Select(x => x.PrettyName()).ToStringWithSeparator()})' in type {executeMethod.DeclaringType} for command method {executeMethod.Name}");

        return canExecuteMethod;
      }

      // With no CanExecute name this returns null, and AdHocCommand then treats the command as
      // always executable.
      return null;
    }

    // For testability
    internal virtual T GetDelegate<T>(object target, MethodInfo method)
    {
      // Binds the instance method to target. throwOnBindFailure makes a signature mismatch throw
      // instead of returning null. The cast goes through object because a Delegate cannot be cast
      // directly to an unconstrained T.
      return (T) (object) Delegate.CreateDelegate(typeof (T), target, method, true);
    }
  }
}
