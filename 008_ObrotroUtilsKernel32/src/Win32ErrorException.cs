using System.ComponentModel;

namespace Obrotro.Utils.Kernel32
{
    public class Win32ErrorException : Win32Exception
    {
        public Win32ErrorException(int error) : base(error) { }
        public Win32ErrorException(int error, string message) : base(error, message) { }
    }
}
