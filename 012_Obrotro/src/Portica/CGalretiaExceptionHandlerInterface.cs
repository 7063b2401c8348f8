/*
 * Declares an exception-handler contract with three methods, plus a delegate type matching each
 * method's signature so each can be passed or stored as a delegate.
 */
using System.Security.Principal;
using System.Security.AccessControl;

namespace Obrotro.Portica
{
    public interface CGalretiaExceptionHandlerInterface
    {
        bool EnableExceptionHandler(bool enableFirstChanceException);
        bool CreateDump(bool createInProcess);
        void DisableExceptionHandler();
    }

    public delegate bool CreateDumpDelegate(bool createInProcess);

    public delegate void DisableExceptionHandlerDelegate();

    public delegate bool EnableExceptionHandlerDelegate(bool enableFirstChanceException);
}
