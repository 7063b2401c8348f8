using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Utils.Portica
{
    /// <summary>
    /// Lets a developer attach a debugger early in the service start: a positive DWORD
    /// WaitForDebugger under HKLM\RegistryPath is the number of seconds to wait for one.
    /// </summary>
    internal static class DebugSupport
    {
        public static string RegistryPath { get; set; }

        public static void WaitForDebuggerAttached()
        {
            int seconds = 0;
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                if (rk != null && rk.GetValue("WaitForDebugger") is int value)
                {
                    seconds = value;
                }
            }

            for (int i = 0; i < seconds * 10 && !Debugger.IsAttached; i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
