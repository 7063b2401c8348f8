using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Auto client reconnect cookie: ACR_KEY_LENGTH bytes the driver generates and the client
    /// sends back on reconnect. Two cookies are equal when every byte matches; a new ACRCOOKIE is
    /// all zeros, the value that stands for no cookie.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct ACRCOOKIE : IEquatable<ACRCOOKIE>
    {
        public fixed byte Key[ICA_CONST.ACR_KEY_LENGTH];

        public bool Equals(ACRCOOKIE other)
        {
            for (int i = 0; i < ICA_CONST.ACR_KEY_LENGTH; i++)
            {
                if (Key[i] != other.Key[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is ACRCOOKIE && Equals((ACRCOOKIE)obj);
        }

        public override int GetHashCode()
        {
            int hash = 0;
            for (int i = 0; i < ICA_CONST.ACR_KEY_LENGTH; i++)
            {
                hash = (hash * 31) + Key[i];
            }
            return hash;
        }
    }
}
