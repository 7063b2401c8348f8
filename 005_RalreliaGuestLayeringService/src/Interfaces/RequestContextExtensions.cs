/*
 * Adds void-returning overloads of the three run-as methods on IRequestContext by adapting each
 * Action to the generic Func-based form.
 */
using System;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
   public static class RequestContextExtensions
   {
      public static void AsUser(this IRequestContext context, Action action)
      {
         context.AsUser<int>(ActionToFunc(action));
      }

      public static void AsAppUser(this IRequestContext context, Action action)
      {
         context.AsAppUser<int>(ActionToFunc(action));
      }

      public static void AsConfigUser(this IRequestContext context, Action action)
      {
         context.AsConfigUser<int>(ActionToFunc(action));
      }

      /// <summary>
      /// The returned zero is a placeholder result that the void overloads discard.
      /// </summary>
      private static Func<int> ActionToFunc(Action action)
      {
         return () =>
         {
            action.Invoke();
            return default(int);
         };
      }
   }
}
