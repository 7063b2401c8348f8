/*
 * Names the states an ICA stack can be in, numbered from zero.
 */
using Obrotro.GalretiaCeip;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Wmi;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// Session state definition 
    /// </summary>
    public enum IcaStackStateEnum
    {
        /// <summary>
        /// Only Offline is numbered explicitly. The others follow in order, so Reconnecting is 7,
        /// and reordering members changes their values.
        /// </summary>
        Offline = 0,
        Available,
        Listening,
        Connected,
        Disconnected,
        ConsoleLoggedIn,
        Active,
        Reconnecting
    } 
}
