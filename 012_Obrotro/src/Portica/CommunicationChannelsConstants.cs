/*
 * Holds -1 as the session id a connection carries before one is set.
 */
using System;

namespace Obrotro.Portica
{
    class CommunicationChannelsConstants
    {
        public const Int32 InvalidSessionId = -1;
    }
}
