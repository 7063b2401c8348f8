/*
 * Writes a single launch event through an event provider. The public static method checks whether
 * the provider is enabled and then passes seven strings to the provider subclass. That subclass
 * builds a stack-allocated array of data descriptors that point at the pinned characters of each
 * string, and hands the array to the base WriteEvent. The provider and the event descriptor are
 * static, so every call shares them.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;

namespace Obrotro.LaunchErrorReporter
{
    public static class GALRETIA_LAUNCH_ERROR_REPORTER_PROVIDER
    {
        /// <summary>
        /// One provider instance serves every call. It is identified by this fixed GUID.
        /// </summary>
        internal static EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("a1a75687-ac88-432f-b22c-d4b6e3e7ce5a"));

        /// <summary>
        /// This is event id 1, version 1. TemplateLaunchEventWithTxId tests its Level and Keywords
        /// with IsEnabled before it builds any payload.
        /// </summary>
        private static EventDescriptor ObrotroCvadLaunchEvent = new EventDescriptor(1, 1, 16, 4, 0, 0, unchecked((long)0x8000000000000000L));

        public static bool EventWriteObrotroCvadLaunchEvent(string TransactionId, string EventName, string Type, string Code, string Message, string Component, string ProductHeader)
        {
            // When the provider is not enabled, nothing is written and the caller still gets true.
            if (!m_provider.IsEnabled())
                return true;
            return m_provider.TemplateLaunchEventWithTxId(ref ObrotroCvadLaunchEvent, TransactionId, EventName, Type, Code, Message, Component, ProductHeader);
        }
    }
}

namespace Obrotro.LaunchErrorReporter
{
    unsafe internal class EventProviderVersionTwo : EventProvider
    {
        /// <summary>
        /// This is the 16-byte layout of one payload item: a 64-bit address at offset 0, a 32-bit
        /// byte count at offset 8 and a reserved int at offset 12. WriteEvent reads the array of
        /// these as raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            [FieldOffset(0)]
            internal ulong DataPointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        }

        internal EventProviderVersionTwo(System.Guid id) : base(id) { }

        internal bool TemplateLaunchEventWithTxId(ref EventDescriptor eventDescriptor, string TransactionId, string EventName, string Type, string Code, string Message, string Component, string ProductHeader)
        {
            // This count must match the stackalloc size and the seven slots filled below.
            int argumentCount = 7;
            bool status = true;
            // When the level and keywords are not enabled, no buffer is built and the method
            // returns true.
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventProviderVersionTwo.EventData* userData = stackalloc EventProviderVersionTwo.EventData[argumentCount];
                // Sizes are in bytes, as UTF-16 characters plus a terminating null. For example,
                // "abc" gives (3+1)*2 = 8. Every argument must be non-null, because Length is
                // read.
                userData->Size = (uint)(TransactionId.Length + 1) * 2;
                userData[1].Size = (uint)(EventName.Length + 1) * 2;
                userData[2].Size = (uint)(Type.Length + 1) * 2;
                userData[3].Size = (uint)(Code.Length + 1) * 2;
                userData[4].Size = (uint)(Message.Length + 1) * 2;
                userData[5].Size = (uint)(Component.Length + 1) * 2;
                userData[6].Size = (uint)(ProductHeader.Length + 1) * 2;
                // The strings stay pinned only inside this block. So WriteEvent must run here,
                // while the stored addresses are still valid.
                fixed (char* ptr0 = TransactionId, ptr1 = EventName, ptr2 = Type, ptr3 = Code, ptr4 = Message, ptr5 = Component, ptr6 = ProductHeader)
                {
                    userData->DataPointer = (ulong)ptr0;
                    userData[1].DataPointer = (ulong)ptr1;
                    userData[2].DataPointer = (ulong)ptr2;
                    userData[3].DataPointer = (ulong)ptr3;
                    userData[4].DataPointer = (ulong)ptr4;
                    userData[5].DataPointer = (ulong)ptr5;
                    userData[6].DataPointer = (ulong)ptr6;
                    status = this.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
                }
            }
            return status;
        }
    }
}
