/*
 * Writes typed ETW events through System.Diagnostics.Eventing.EventProvider, with one template
 * method per payload shape. Each method first calls IsEnabled with the descriptor's level and
 * keywords. When nothing is listening, it returns true without reading its arguments. Otherwise it
 * builds an array of EventData descriptors on the stack, one per field with its address and byte
 * length. It pins any string arguments and passes the array to WriteEvent while those addresses
 * are still valid. The private EventData struct is the 16-byte layout each descriptor needs for
 * that native call.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.EventLog
{
    internal partial class EventProviderVersionTwo : EventProvider
    {
        // Constructor.
        internal EventProviderVersionTwo(Guid id)
            : base(id)
        {
        }

        /// <summary>
        /// Writes two string fields. A null argument throws NullReferenceException at the Length
        /// read, but only when the provider is enabled, because nothing is read otherwise.
        /// </summary>
        internal unsafe bool TemplateErrorBrokeredUserNotLoggedOnUser(ref EventDescriptor eventDescriptor, string BrokeredUserSid, string LoggedOnUserSid)
        {
            int dataCount = 2;
            bool returnCode = true;
            // The check keeps disabled events free of stack allocation and pinning. returnCode
            // stays true in that case, so a caller cannot tell a skipped event from a written one.
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                // stackalloc memory lasts until the method returns, so the descriptors stay valid
                // through the WriteEvent call without any heap allocation.
                EventData* userDataPtr = stackalloc EventData[dataCount];
                // String sizes are bytes of UTF-16 including the terminating null. For a
                // 5-character SID, (5 + 1) * 2 = 12 bytes.
                userDataPtr->Size = (uint)((BrokeredUserSid.Length + 1) * 2);
                (userDataPtr + 1)->Size = (uint)((LoggedOnUserSid.Length + 1) * 2);
                // Pinning stops the garbage collector from moving the strings while WriteEvent
                // reads through the raw addresses. That is why the DataPointer fields are filled
                // only inside this block.
                fixed (char* brokeredUserSid = BrokeredUserSid, loggedOnUserSid = LoggedOnUserSid)
                {
                    userDataPtr->DataPointer = (ulong)brokeredUserSid;
                    (userDataPtr + 1)->DataPointer = (ulong)loggedOnUserSid;

                    // WriteEvent returns false when the write fails, and that value becomes the
                    // method's result.
                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Same shape as the previous template: two null-terminated strings, Item first and then
        /// Status.
        /// </summary>
        internal unsafe bool TemplateErrorConfigRequestFailed(ref EventDescriptor eventDescriptor, string Item, string Status)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->Size = (uint)((Item.Length + 1) * 2);
                (userDataPtr + 1)->Size = (uint)((Status.Length + 1) * 2);
                fixed (char* item = Item, status = Status)
                {
                    userDataPtr->DataPointer = (ulong)item;
                    (userDataPtr + 1)->DataPointer = (ulong)status;
                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Mixes a string with a 32-bit integer. The order of the descriptors is the order the
        /// fields appear in the payload, so the string comes first.
        /// </summary>
        internal unsafe bool TemplateEventBrokenConnection(ref EventDescriptor eventDescriptor, string unicodeString, UInt32 Session)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                // The integer needs no pinning. Session is a parameter in this method's frame, so
                // its address stays fixed until return and can be stored before the fixed block.
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->Size = (uint)((unicodeString.Length + 1) * 2);
                (userDataPtr + 1)->DataPointer = (ulong)&Session;
                (userDataPtr + 1)->Size = sizeof(UInt32);
                fixed (char* _unicodeString = unicodeString)
                {
                    userDataPtr->DataPointer = (ulong)_unicodeString;
                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// PolicyErrorValue is signed, but the descriptor only points at its four bytes, the same
        /// width as UInt32. For example, -1 goes out as FF FF FF FF.
        /// </summary>
        internal unsafe bool TemplateEventDisconnectOnPolicyError(ref EventDescriptor eventDescriptor, Int32 PolicyErrorValue)
        {
            int dataCount = 1;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&PolicyErrorValue;
                userDataPtr->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        /// <summary>
        /// Single-integer templates need no fixed block at all, because their only field is the
        /// address of a parameter.
        /// </summary>
        internal unsafe bool TemplateEventDisplaySwitchedToRemote(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            int dataCount = 1;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&Session;
                userDataPtr->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        internal unsafe bool TemplateEventIcaSessionConnected(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            int dataCount = 1;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&Session;
                userDataPtr->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        internal unsafe bool TemplateEventIcaSessionDisconnected(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            int dataCount = 1;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&Session;
                userDataPtr->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        /// <summary>
        /// Same layout as TemplateEventBrokenConnection: one pinned string, then a 4-byte integer.
        /// </summary>
        internal unsafe bool TemplateEventLocalUserTakeoverPCSasTimedout(ref EventDescriptor eventDescriptor, string RemoteUserName, UInt32 SasTimeoutValue)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->Size = (uint)((RemoteUserName.Length + 1) * 2);
                (userDataPtr + 1)->DataPointer = (ulong)&SasTimeoutValue;
                (userDataPtr + 1)->Size = sizeof(UInt32);
                fixed (char* remoteUserName = RemoteUserName)
                {
                    userDataPtr->DataPointer = (ulong)remoteUserName;

                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Two integers, each pointing at its own parameter, written Session first and then Type.
        /// </summary>
        internal unsafe bool TemplateEventSessionCreated(ref EventDescriptor eventDescriptor, UInt32 Session, UInt32 Type)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&Session;
                userDataPtr->Size = sizeof(UInt32);
                (userDataPtr + 1)->DataPointer = (ulong)&Type;
                (userDataPtr + 1)->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        internal unsafe bool TemplateEventSessionDestroyed(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            int dataCount = 1;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->DataPointer = (ulong)&Session;
                userDataPtr->Size = sizeof(UInt32);
                returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
            }
            return returnCode;
        }

        /// <summary>
        /// Same payload shape as TemplateEventBrokenConnection: the string, then Session.
        /// </summary>
        internal unsafe bool TemplateEventSessionReliabilityResume(ref EventDescriptor eventDescriptor, string unicodeString, UInt32 Session)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->Size = (uint)((unicodeString.Length + 1) * 2);
                (userDataPtr + 1)->DataPointer = (ulong)&Session;
                (userDataPtr + 1)->Size = sizeof(UInt32);
                fixed (char* _unicodeString = unicodeString)
                {
                    userDataPtr->DataPointer = (ulong)_unicodeString;
                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Identical in shape to the resume template; only the descriptor passed in chooses which
        /// event is written.
        /// </summary>
        internal unsafe bool TemplateEventSessionReliabilitySuspend(ref EventDescriptor eventDescriptor, string unicodeString, UInt32 Session)
        {
            int dataCount = 2;
            bool returnCode = true;
            if (this.IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userDataPtr = stackalloc EventData[dataCount];
                userDataPtr->Size = (uint)((unicodeString.Length + 1) * 2);
                (userDataPtr + 1)->DataPointer = (ulong)&Session;
                (userDataPtr + 1)->Size = sizeof(UInt32);
                fixed (char* _unicodeString = unicodeString)
                {
                    userDataPtr->DataPointer = (ulong)_unicodeString;
                    returnCode = this.WriteEvent(ref eventDescriptor, (int)dataCount, (IntPtr)userDataPtr);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Explicit offsets fix the layout at 16 bytes: an 8-byte address at 0, a 4-byte length at
        /// 8 and a 4-byte reserved slot at 12. The layout is therefore the same in 32-bit and
        /// 64-bit processes.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            /// <summary>
            /// The address is stored as ulong even in a 32-bit process, where the cast from the
            /// pointer widens it.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal ulong DataPointer;
            [System.Runtime.InteropServices.FieldOffset(8)]
            internal uint Size;
            /// <summary>
            /// Reserved only fills the struct out to 16 bytes; no template assigns it.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(12)]
            internal int Reserved;
        }
    }
}
