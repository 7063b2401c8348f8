/*
 * Emits NSAP telemetry as ETW events from a provider registered under its own GUID.
 * GALRETIA_NSAP_PROVIDER builds seven event descriptors in its constructor and has one EventWrite
 * method per descriptor. Each EventWrite method checks whether any session listens and, if one
 * does, passes the descriptor and values to one of four Template methods on m_provider. Those
 * methods put the fields into a stack array of 16-byte data descriptors, pin the strings and call
 * EventProvider.WriteEvent inside the pin. The connection-id events reuse the plain events'
 * layouts and differ only in event id.
 */
namespace Obrotro.GalretiaNsap
{
    using System;
    using System.Diagnostics.Eventing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public class GALRETIA_NSAP_PROVIDER :  IDisposable  {
        /// <summary>
        /// The descriptors are mutable fields so they can be passed by ref to the Template methods;
        /// the constructor assigns them once.
        /// </summary>
        protected EventDescriptor NSAP_SET_STRING_VALUE;
        protected EventDescriptor NSAP_SET_NUMERIC_VALUE;
        protected EventDescriptor NSAP_SET_EVENT;
        protected EventDescriptor NSAP_SET_FLOAT_VALUE;
        protected EventDescriptor NSAP_SET_CONNECTION_ID_STRING_VALUE;
        protected EventDescriptor NSAP_SET_CONNECTION_ID_NUMERIC_VALUE;
        protected EventDescriptor NSAP_SET_CONNECTION_ID_EVENT;
        /// <summary>
        /// The field initializer runs before the constructor body, so registration with ETW happens
        /// when the object is created, before the descriptors are set.
        /// </summary>
        internal EventProviderVersionTwo m_provider  = new EventProviderVersionTwo( new Guid( 0x7dc2ca9a, (ushort) 0xcfa7, (ushort) 0x4a4c, 0x82, 0xb1, 0x55, 0x7e, 0xcb, 0x4c, 0xd9, 0xd0 ) );

        
        /// <summary>
        /// Only the disposing path unregisters the provider; with false nothing is released.
        /// </summary>
        protected virtual  void Dispose( bool disposing) {
            if (disposing) {
                this.m_provider.Dispose();
            }
        }


        public void Dispose() {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }
        /// <summary>
        /// Event ids are 1, 2, 3, 5, 6, 7 and 8; no descriptor here uses 4. All share version 1,
        /// channel 0x10, level 4, opcode 0, task 0 and a keyword mask of long.MinValue, with only
        /// bit 63 set.
        /// </summary>
        public GALRETIA_NSAP_PROVIDER() {
            this.NSAP_SET_STRING_VALUE = new EventDescriptor( 1, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_NUMERIC_VALUE = new EventDescriptor( 2, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_EVENT = new EventDescriptor( 3, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_FLOAT_VALUE = new EventDescriptor( 5, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_CONNECTION_ID_STRING_VALUE = new EventDescriptor( 6, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_CONNECTION_ID_NUMERIC_VALUE = new EventDescriptor( 7, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.NSAP_SET_CONNECTION_ID_EVENT = new EventDescriptor( 8, 1, 0x10, 4, 0, 0, -9223372036854775808L );
        }

        /// <summary>
        /// When no session enables the provider, this returns true without reading any argument.
        /// Otherwise VirtualChannel, Key, Value and Context must be non-null, because the Template
        /// method reads their Length.
        /// </summary>
        public bool EventWriteNSAP_SET_STRING_VALUE(string VirtualChannel, ulong SessionId, string Key, string Value, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelStringString(ref this.NSAP_SET_STRING_VALUE, VirtualChannel, SessionId, Key, Value, Context);
        }

        /// <summary>
        /// Value is a ulong and is sent as 8 raw bytes at index 3.
        /// </summary>
        public bool EventWriteNSAP_SET_NUMERIC_VALUE(string VirtualChannel, ulong SessionId, string Key, ulong Value, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelStringInteger(ref this.NSAP_SET_NUMERIC_VALUE, VirtualChannel, SessionId, Key, Value, Context);
        }

        /// <summary>
        /// Has no value field: VirtualChannel, SessionId, Key and Context make a four-field
        /// payload.
        /// </summary>
        public bool EventWriteNSAP_SET_EVENT(string VirtualChannel, ulong SessionId, string Key, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelString(ref this.NSAP_SET_EVENT, VirtualChannel, SessionId, Key, Context);
        }

        /// <summary>
        /// Value goes out as 4 float bytes at index 3, with Context after it.
        /// </summary>
        public bool EventWriteNSAP_SET_FLOAT_VALUE(string VirtualChannel, ulong SessionId, string Key, float Value, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelStringFloat(ref this.NSAP_SET_FLOAT_VALUE, VirtualChannel, SessionId, Key, Value, Context);
        }

        /// <summary>
        /// Same layout as EventWriteNSAP_SET_STRING_VALUE under event id 6, so a consumer tells the
        /// two apart only by id.
        /// </summary>
        public bool EventWriteNSAP_SET_CONNECTION_ID_STRING_VALUE(string VirtualChannel, ulong SessionId, string Key, string Value, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelStringString(ref this.NSAP_SET_CONNECTION_ID_STRING_VALUE, VirtualChannel, SessionId, Key, Value, Context);
        }

        /// <summary>
        /// Same layout as the plain numeric event, written under id 7.
        /// </summary>
        public bool EventWriteNSAP_SET_CONNECTION_ID_NUMERIC_VALUE(string VirtualChannel, ulong SessionId, string Key, ulong Value, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelStringInteger(ref this.NSAP_SET_CONNECTION_ID_NUMERIC_VALUE, VirtualChannel, SessionId, Key, Value, Context);
        }

        /// <summary>
        /// Same four-field layout as NSAP_SET_EVENT, written under id 8.
        /// </summary>
        public bool EventWriteNSAP_SET_CONNECTION_ID_EVENT(string VirtualChannel, ulong SessionId, string Key, string Context) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateVirtualChannelString(ref this.NSAP_SET_CONNECTION_ID_EVENT, VirtualChannel, SessionId, Key, Context);
        }
    }

    /// <summary>
    /// Every layout here runs VirtualChannel, SessionId, Key, an optional Value, then Context.
    /// Consumers read ETW payloads by position, so the order of userData entries must match the
    /// fields the event declares.
    /// </summary>
    internal  class EventProviderVersionTwo : EventProvider {  
        internal EventProviderVersionTwo(Guid id) : base(id) {
        }

        /// <summary>
        /// Four fields, 64 bytes of descriptors. Returns true when the descriptor's level or
        /// keywords are not enabled by any session; otherwise it returns WriteEvent's result, which
        /// is false on a failed write.
        /// </summary>
        internal unsafe  bool TemplateVirtualChannelString(ref  EventDescriptor eventDescriptor, string VirtualChannel, ulong SessionId, string Key, string Context) {
            int userDataCount = 4;
            bool flag = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[((userDataCount)*sizeof(EventData))];
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  

                userData[0].Size = (uint)((VirtualChannel.Length + 1) * 2);
                // SessionId is a by-value parameter, so its stack address stays valid for the call
                // without pinning; it is sent as 8 bytes.
                userData[1].DataPointer = (ulong)&SessionId;
                userData[1].Size = sizeof(ulong);
                // String sizes include the terminating null: a Key of "id" takes (2 + 1) * 2 = 6
                // bytes. A null string throws here, before any write.
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].Size = (uint)((Context.Length + 1) * 2);

                // The string pointers are valid only while pinned, which is why WriteEvent is
                // called inside this block.
                fixed (char* pVirtualChannel = VirtualChannel, pKey = Key, pContext = Context) {
                    userData[0].DataPointer = (ulong)pVirtualChannel;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[3].DataPointer = (ulong)pContext;

                    
                    // WriteEvent reads every referenced buffer during the call; the pinned strings
                    // and the stack parameters all live at least that long.
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);

                }
            }
            return  flag;
        }

        /// <summary>
        /// Five fields: Value at index 3 is the 4 bytes of the float, and Context moves to index 4.
        /// </summary>
        internal unsafe bool TemplateVirtualChannelStringFloat(ref  EventDescriptor eventDescriptor, string VirtualChannel, ulong SessionId, string Key, float Value, string Context) {
            int userDataCount = 5;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  

                userData[0].Size = (uint)((VirtualChannel.Length + 1) * 2);
                userData[1].DataPointer = (ulong)&SessionId;
                userData[1].Size = sizeof(ulong);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(float);
                userData[4].Size = (uint)((Context.Length + 1) * 2);

                fixed (char* pVirtualChannel = VirtualChannel, pKey = Key, pContext = Context) {
                    userData[0].DataPointer = (ulong)pVirtualChannel;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[4].DataPointer = (ulong)pContext;
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Same as the float layout except that Value at index 3 is the 8 bytes of a ulong.
        /// </summary>
        internal unsafe bool TemplateVirtualChannelStringInteger(ref  EventDescriptor eventDescriptor, string VirtualChannel, ulong SessionId, string Key, ulong Value, string Context) {
            int userDataCount = 5;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];  
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data


                userData[0].Size = (uint)((VirtualChannel.Length + 1) * 2);
                userData[1].DataPointer = (ulong)&SessionId;
                userData[1].Size = sizeof(ulong);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(ulong);
                userData[4].Size = (uint)((Context.Length + 1) * 2);

                fixed (char* pVirtualChannel = VirtualChannel, pKey = Key, pContext = Context) {
                    userData[0].DataPointer = (ulong)pVirtualChannel;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[4].DataPointer = (ulong)pContext;
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Four strings are pinned here, so Value joins VirtualChannel, Key and Context among the
        /// fields that must be non-null.
        /// </summary>
        internal unsafe bool TemplateVirtualChannelStringString(ref  EventDescriptor eventDescriptor, string VirtualChannel, ulong SessionId, string Key, string Value, string Context) {
            int userDataCount = 5;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data


                userData[0].Size = (uint)((VirtualChannel.Length + 1) * 2);
                userData[1].DataPointer = (ulong)&SessionId;
                userData[1].Size = sizeof(ulong);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].Size = (uint)((Value.Length + 1) * 2);
                userData[4].Size = (uint)((Context.Length + 1) * 2);

                fixed (char* pVirtualChannel = VirtualChannel, pKey = Key, pValue = Value, pContext = Context) {
                    userData[0].DataPointer = (ulong)pVirtualChannel;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[3].DataPointer = (ulong)pValue;
                    userData[4].DataPointer = (ulong)pContext;

                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }            


        /// <summary>
        /// Mirrors the native 16-byte ETW data descriptor: an 8-byte address, a 4-byte length and 4
        /// reserved bytes. The explicit offsets keep DataPointer 64 bits wide regardless of process
        /// bitness.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData {
            [FieldOffset(0)]
            internal ulong DataPointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        }

    }
}
