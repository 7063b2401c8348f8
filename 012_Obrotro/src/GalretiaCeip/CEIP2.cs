/*
 * Sends telemetry records as Event Tracing for Windows events through a provider registered under
 * a fixed GUID. GALRETIA_CEIP_PROVIDER builds one EventDescriptor per event kind in its
 * constructor. Each public EventWrite method picks a descriptor and passes the caller's values to
 * a matching Template method on the shared m_provider. Each Template method lays out the fields as
 * a stack array of 16-byte data descriptors, pins the strings and calls EventProvider.WriteEvent
 * while the pins hold. The _EX methods write the same fields as their plain counterparts, plus a
 * session number and a correlation string; when no session listens, both layers return true
 * without building a payload.
 */
namespace Obrotro.GalretiaCeip
{
    using System;
    using System.Diagnostics.Eventing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;


    /// <summary>
    /// Owns the ETW registration through m_provider, so an instance should be disposed to
    /// unregister it; every EventWrite method returns true either when nothing was written because
    /// no session listens, or when the write succeeded.
    /// </summary>
    public class GALRETIA_CEIP_PROVIDER :  IDisposable  {
        /// <summary>
        /// The field initializer runs before the constructor body, so the provider is registered as
        /// soon as an instance is created; sessions enable it by this GUID.
        /// </summary>
        internal EventProviderVersionTwo m_provider  = new EventProviderVersionTwo( new Guid( 0x87ba6f7b, (ushort) 0x670a, (ushort) 0x42f6, 0xac, 0xb7, 0x2f, 0x4f, 0x55, 0xea, 0x33, 0x58 ) );
        /// <summary>
        /// The descriptors are ordinary fields rather than readonly so they can be passed by ref to
        /// the Template methods; the constructor sets each once.
        /// </summary>
        protected EventDescriptor SET_STRING_VALUE;
        protected EventDescriptor SET_NUMERIC_VALUE;
        protected EventDescriptor SET_EVENT;
        protected EventDescriptor APPEND_STRING_VALUE;
        protected EventDescriptor SET_FLOAT_VALUE;
        protected EventDescriptor SET_STRING_VALUE_EX;
        protected EventDescriptor SET_NUMERIC_VALUE_EX;
        protected EventDescriptor SET_EVENT_EX;
        protected EventDescriptor APPEND_STRING_VALUE_EX;
        protected EventDescriptor SET_FLOAT_VALUE_EX;

        
        /// <summary>
        /// With disposing false nothing is released, so only an explicit Dispose call unregisters
        /// the provider; a derived class can override this to release its own resources as well.
        /// </summary>
        protected virtual  void Dispose( bool disposing) {
            if (disposing) {
                this.m_provider.Dispose();
            }
        }


        public void Dispose() {
            this.Dispose( true );
            // Finalization is skipped because Dispose(true) has already done all the cleanup this
            // class has.
            GC.SuppressFinalize( this );
        }
        /// <summary>
        /// The descriptors differ only in event id, 1 to 10 in declaration order. All share version
        /// 1, channel 0x10, level 4, opcode 0, task 0 and a keyword mask of long.MinValue, which
        /// has only bit 63 set, so a session must enable that level and keyword before the Template
        /// methods write anything.
        /// </summary>
        public GALRETIA_CEIP_PROVIDER() {
            // Arguments follow the EventDescriptor constructor order: id, version, channel, level,
            // opcode, task, keywords.
            this.SET_STRING_VALUE = new EventDescriptor( 1, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_NUMERIC_VALUE = new EventDescriptor( 2, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_EVENT = new EventDescriptor( 3, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.APPEND_STRING_VALUE = new EventDescriptor( 4, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_FLOAT_VALUE = new EventDescriptor( 5, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_STRING_VALUE_EX = new EventDescriptor( 6, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_NUMERIC_VALUE_EX = new EventDescriptor( 7, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_EVENT_EX = new EventDescriptor( 8, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.APPEND_STRING_VALUE_EX = new EventDescriptor( 9, 1, 0x10, 4, 0, 0, -9223372036854775808L );
            this.SET_FLOAT_VALUE_EX = new EventDescriptor( 10, 1, 0x10, 4, 0, 0, -9223372036854775808L );
        }

        /// <summary>
        /// When no session has enabled the provider, this returns true without reading any
        /// argument, so null strings cause no error in that case. Otherwise Domain, SubDomain, Key
        /// and Value must be non-null, and the result is whatever TemplateDomainStringString
        /// reports.
        /// </summary>
        public bool EventWriteSET_STRING_VALUE(string Domain, string SubDomain, string Key, string Value, uint ClientType ) {
            // This is the coarse check: IsEnabled() with no arguments is true when any session has
            // enabled this provider, whatever its level or keyword filter.
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringString( ref this.SET_STRING_VALUE, Domain, SubDomain, Key, Value, ClientType );
        }

        /// <summary>
        /// Same shape as EventWriteSET_STRING_VALUE, but Value is an unsigned 64-bit number and is
        /// written as 8 raw bytes instead of as text.
        /// </summary>
        public bool EventWriteSET_NUMERIC_VALUE(string Domain, string SubDomain, string Key, ulong Value, uint ClientType ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringInteger( ref this.SET_NUMERIC_VALUE, Domain, SubDomain, Key, Value, ClientType );
        }

        /// <summary>
        /// Has no value field: only the three names and ClientType go out, as event id 3 with a
        /// four-field payload.
        /// </summary>
        public bool EventWriteSET_EVENT(string Domain, string SubDomain, string Key, uint ClientType ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainString( ref this.SET_EVENT, Domain, SubDomain, Key, ClientType );
        }

        /// <summary>
        /// Uses the same string/string layout as SET_STRING_VALUE; only the event id (4 instead of
        /// 1) differs, so a consumer tells append from set by id alone.
        /// </summary>
        public bool EventWriteAPPEND_STRING_VALUE(string Domain, string SubDomain, string Key, string Value, uint ClientType ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringString( ref this.APPEND_STRING_VALUE, Domain, SubDomain, Key, Value, ClientType );
        }

        /// <summary>
        /// Value is written as the 4 raw bytes of a single-precision float.
        /// </summary>
        public bool EventWriteSET_FLOAT_VALUE(string Domain, string SubDomain, string Key, float Value, uint ClientType ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringFloat( ref this.SET_FLOAT_VALUE, Domain, SubDomain, Key, Value, ClientType );
        }

        /// <summary>
        /// Extends EventWriteSET_STRING_VALUE: SessionId follows ClientType in the payload and
        /// CorrelationId comes last. CorrelationId must also be non-null when the provider is
        /// enabled.
        /// </summary>
        public bool EventWriteSET_STRING_VALUE_EX(string Domain, string SubDomain, string Key, string Value, uint ClientType, uint SessionId, string CorrelationId ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringStringEx( ref this.SET_STRING_VALUE_EX, Domain, SubDomain, Key, Value, ClientType, SessionId, CorrelationId );
        }

        /// <summary>
        /// Numeric counterpart of the extended string event: 8 bytes of Value, then ClientType,
        /// SessionId and CorrelationId.
        /// </summary>
        public bool EventWriteSET_NUMERIC_VALUE_EX(string Domain, string SubDomain, string Key, ulong Value, uint ClientType, uint SessionId, string CorrelationId ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringIntegerEx( ref this.SET_NUMERIC_VALUE_EX, Domain, SubDomain, Key, Value, ClientType, SessionId, CorrelationId );
        }

        /// <summary>
        /// Six fields with no value: the three names, ClientType, SessionId and CorrelationId, as
        /// event id 8.
        /// </summary>
        public bool EventWriteSET_EVENT_EX(string Domain, string SubDomain, string Key, uint ClientType, uint SessionId, string CorrelationId ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringEx( ref this.SET_EVENT_EX, Domain, SubDomain, Key, ClientType, SessionId, CorrelationId );
        }

        /// <summary>
        /// Shares TemplateDomainStringStringEx with SET_STRING_VALUE_EX; the two are told apart
        /// only by event id, 9 against 6.
        /// </summary>
        public bool EventWriteAPPEND_STRING_VALUE_EX(string Domain, string SubDomain, string Key, string Value, uint ClientType, uint SessionId, string CorrelationId ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringStringEx( ref this.APPEND_STRING_VALUE_EX, Domain, SubDomain, Key, Value, ClientType, SessionId, CorrelationId );
        }

        /// <summary>
        /// Float counterpart of the extended events, sent as event id 10 with Value as 4 float
        /// bytes at index 3.
        /// </summary>
        public bool EventWriteSET_FLOAT_VALUE_EX(string Domain, string SubDomain, string Key, float Value, uint ClientType, uint SessionId, string CorrelationId ) {
            if (!this.m_provider.IsEnabled())
            {
                return true;
            }
            return this.m_provider.TemplateDomainStringFloatEx( ref this.SET_FLOAT_VALUE_EX, Domain, SubDomain, Key, Value, ClientType, SessionId, CorrelationId );
        }
    }

    /// <summary>
    /// Adds typed write helpers to EventProvider, one per field layout. ETW payload fields are read
    /// by position, so the order of entries in each userData array is the order a consumer decodes
    /// them in; reordering entries changes the meaning of the event.
    /// </summary>
    internal  class EventProviderVersionTwo : EventProvider {  
        internal EventProviderVersionTwo(Guid id) : base(id) {
        }

        /// <summary>
        /// Writes Domain, SubDomain, Key, Value and ClientType as five fields. Returns true when
        /// the sessions' level or keyword filter excludes this descriptor; otherwise it returns the
        /// result of WriteEvent, which is false when the write fails.
        /// </summary>
        internal unsafe  bool TemplateDomainStringString(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, string Value, uint ClientType ) {
            int userDataCount = 5;
            bool flag = true;
            // This finer check compares this descriptor's level and keywords with the listening
            // sessions, so no payload is built for filtered-out events.
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {
                

                // Five descriptors of 16 bytes each make 80 bytes on the stack. Stack memory does
                // not move and is released on return, so userData needs neither pinning nor
                // freeing.
                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                // Each size counts the UTF-16 chars plus the terminating null, two bytes apiece: a
                // Domain of "abc" gives (3 + 1) * 2 = 8 bytes. Reading Length here means a null
                // string throws before anything is written.
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].Size = (uint)((Value.Length + 1) * 2);
                // ClientType is a by-value parameter in this method's frame, so its address stays
                // valid until WriteEvent returns without needing a fixed statement.
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);

                // Pinning stops the garbage collector from moving the strings while native code
                // reads them. The string DataPointer values are valid only inside this block, so
                // WriteEvent must be called here and not after it.
                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pValue = Value) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[3].DataPointer = (ulong)pValue;

                    
                    // WriteEvent gets the field count and the array address and reads the
                    // referenced bytes during the call, so the buffers only need to live until it
                    // returns.
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return  flag;
        }

        /// <summary>
        /// Five fields, with Value at index 3 as a 64-bit number read from the parameter's address,
        /// so only the three names need pinning.
        /// </summary>
        internal unsafe bool TemplateDomainStringInteger(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, ulong Value, uint ClientType ) {
            int userDataCount = 5;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;

                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                // Value is sent as its 8 raw bytes in memory order; a value of 5 travels as a
                // number, not as the text "5".
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(ulong);
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                   
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Four fields: the three names, then ClientType at index 3. The descriptor buffer is 4 *
        /// 16 = 64 bytes.
        /// </summary>
        internal unsafe bool TemplateDomainString(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, uint ClientType ) {
            int userDataCount = 4;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data            


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&ClientType;
                userData[3].Size = sizeof(uint);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Five fields; index 3 holds Value as sizeof(float), 4 bytes, taken from the parameter's
        /// address.
        /// </summary>
        internal unsafe bool TemplateDomainStringFloat(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, float Value, uint ClientType ) {
            int userDataCount = 5;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data     


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(float);
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Seven fields: the four strings, ClientType, SessionId, then CorrelationId at index 6.
        /// All five strings are pinned, so all five must be non-null when the descriptor is
        /// enabled.
        /// </summary>
        internal unsafe bool TemplateDomainStringStringEx(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, string Value, uint ClientType, uint SessionId, string CorrelationId ) {
            int userDataCount = 7;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].Size = (uint)((Value.Length + 1) * 2);
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);
                userData[5].DataPointer = (ulong)&SessionId;
                userData[5].Size = sizeof(uint);
                // CorrelationId's size is set before pinning, like the other strings; its pointer
                // at index 6 is filled in inside the fixed block.
                userData[6].Size = (uint)((CorrelationId.Length + 1) * 2);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pValue = Value, pCorrelationId = CorrelationId) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[3].DataPointer = (ulong)pValue;
                    userData[6].DataPointer = (ulong)pCorrelationId;
                    
                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }

        /// <summary>
        /// Seven fields with an 8-byte numeric Value at index 3; only the three names and
        /// CorrelationId are pinned.
        /// </summary>
        internal unsafe bool TemplateDomainStringIntegerEx(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, ulong Value, uint ClientType, uint SessionId, string CorrelationId ) {
            int userDataCount = 7;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(ulong);
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);
                userData[5].DataPointer = (ulong)&SessionId;
                userData[5].Size = sizeof(uint);
                userData[6].Size = (uint)((CorrelationId.Length + 1) * 2);

                // CorrelationId is pinned together with the names, since its pointer must stay
                // valid for the same WriteEvent call.
                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pCorrelationId = CorrelationId) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[6].DataPointer = (ulong)pCorrelationId;

                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }


        /// <summary>
        /// Six fields, with no value: names, ClientType, SessionId and CorrelationId.
        /// </summary>
        internal unsafe bool TemplateDomainStringEx(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, uint ClientType, uint SessionId, string CorrelationId ) {
            int userDataCount = 6;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data 


                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&ClientType;
                userData[3].Size = sizeof(uint);
                userData[4].DataPointer = (ulong)&SessionId;
                userData[4].Size = sizeof(uint);
                // CorrelationId sits at index 5 here, not 6, because this layout has no Value
                // field.
                userData[5].Size = (uint)((CorrelationId.Length + 1) * 2);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pCorrelationId = CorrelationId) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[5].DataPointer = (ulong)pCorrelationId;

                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);                   
                }
            }
            return flag;
        }

        /// <summary>
        /// Seven fields with Value as 4 float bytes at index 3, followed by ClientType, SessionId
        /// and CorrelationId.
        /// </summary>
        internal unsafe bool TemplateDomainStringFloatEx(ref  EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, float Value, uint ClientType, uint SessionId, string CorrelationId ) {
            int userDataCount = 7;
            bool flag = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords)) {

                var eventDataArr = stackalloc byte[userDataCount * sizeof(EventData)];
                EventData* userData = (EventData*)eventDataArr;
                // Use a fixed block to get a pointer from <see cref="System.String"/> datatypes to Unicode Chars(null-terminated)
                // and an unsafe block to get a pointer to the data  

                userData[0].Size = (uint)((Domain.Length + 1) * 2);
                userData[1].Size = (uint)((SubDomain.Length + 1) * 2);
                userData[2].Size = (uint)((Key.Length + 1) * 2);
                userData[3].DataPointer = (ulong)&Value;
                userData[3].Size = sizeof(float);
                userData[4].DataPointer = (ulong)&ClientType;
                userData[4].Size = sizeof(uint);
                userData[5].DataPointer = (ulong)&SessionId;
                userData[5].Size = sizeof(uint);
                userData[6].Size = (uint)((CorrelationId.Length + 1) * 2);

                fixed (char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pCorrelationId = CorrelationId) {
                    userData[0].DataPointer = (ulong)pDomain;
                    userData[1].DataPointer = (ulong)pSubDomain;
                    userData[2].DataPointer = (ulong)pKey;
                    userData[6].DataPointer = (ulong)pCorrelationId;

                    flag = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return flag;
        }




        /// <summary>
        /// Mirrors the native 16-byte ETW data descriptor: an 8-byte address at offset 0, a 4-byte
        /// length at offset 8 and 4 reserved bytes at offset 12. The explicit offsets keep
        /// DataPointer 64 bits wide in a 32-bit process too, so the stride stays 16 bytes.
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
