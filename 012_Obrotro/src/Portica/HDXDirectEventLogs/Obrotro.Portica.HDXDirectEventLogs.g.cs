using System;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;

#region Resource File UI Strings

namespace Obrotro.Portica.HDXDirectEventLogs
{
    #region Instrumentation Manifest

    //
    // Instrumentation Manifest
    //
    public static class ObrotroProvider
    {
        //
        // Provider class
        //
        internal static EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("b6807ec7-9316-4ed2-a113-730a413af69c"));

        //
        // Event Descriptors
        //
        private static EventDescriptor HDXDirectInternalConnected = new EventDescriptor(
            0x1,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteHDXDirectInternalConnected(string Username)
        {
            return m_provider.WriteEvent(ref HDXDirectInternalConnected, Username);
        }

        private static EventDescriptor HDXDirectExternalConnected = new EventDescriptor(
            0x2,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteHDXDirectExternalConnected(string Username)
        {
            return m_provider.WriteEvent(ref HDXDirectExternalConnected, Username);
        }

        private static EventDescriptor HDXDirectNotConnected = new EventDescriptor(
            0x3,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteHDXDirectNotConnected(string Username)
        {
            return m_provider.WriteEvent(ref HDXDirectNotConnected, Username);
        }

        private static EventDescriptor HDXDirectUnsupported = new EventDescriptor(
            0x4,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteHDXDirectUnsupported(string Username)
        {
            return m_provider.WriteEvent(ref HDXDirectUnsupported, Username);
        }
    }

    #endregion

    #region Helper classes/methods

    internal class EventProviderVersionTwo : EventProvider
    {
        internal EventProviderVersionTwo(Guid id) : base(id) { }

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            [FieldOffset(0)]
            internal UInt64 DataPointer;
            [FieldOffset(8)]
            internal UInt32 Size;
            [FieldOffset(12)]
            internal Int32 Reserved;
        }
    }
    #endregion

}
#endregion
