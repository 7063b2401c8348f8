using System;

namespace Obrotro.Portica
{
    /// <summary>
    /// A step of installing the service failed; the message says which.
    /// </summary>
    public class PorticaInstallException : Exception
    {
        public PorticaInstallException(string message)
            : base(message) { }
    }
}
