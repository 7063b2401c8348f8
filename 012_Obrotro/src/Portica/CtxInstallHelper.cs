using System;

namespace Obrotro.Utils.HelperFunctions
{
    /// <summary>
    /// Folders of the installed product, used as Singleton&lt;CtxInstallHelper&gt;.
    /// </summary>
    internal class CtxInstallHelper
    {
        /// <summary>
        /// The folder the running service was started from, which holds the 64-bit binaries. It
        /// ends in a separator, so a file name can be appended directly.
        /// </summary>
        public string InstallPathBinFolder64
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
