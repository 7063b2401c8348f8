/*
 * Sends a Ctrl+Alt+Delete key sequence through a keyboard channel opened with Pica. It builds six
 * keyboard input records: three presses, then three releases in reverse order. It packs them back
 * to back into one unmanaged buffer and hands that buffer to Pica.IOCTLChannel. A finally block
 * releases the channel handle and the buffer whether or not the send works, and the method returns
 * true only when both the open and the control call return zero.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Errors;

namespace Obrotro.Portica
{
    ///<summary>
    /// Usage:
    /// SAS.InjectSAS();
    ///</summary>
    class SAS
    {
        /// <summary>
        /// Laid out in declared field order; its unmanaged size from Marshal.SizeOf (12 bytes: four
        /// ushorts, then a uint at offset 8) is the stride between records in the buffer.
        /// </summary>
        private struct KEYBOARD_INPUT_DATA
        {
            /// <summary>
            /// UnitId, Reserved and ExtraInformation stay zero in every record built here.
            /// </summary>
            public ushort UnitId;
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public uint ExtraInformation;
        }

        private const ushort KEY_CTRL   = 0x001D;
        private const ushort KEY_ALT    = 0x0038;
        private const ushort KEY_DEL    = 0x0053;
        /// <summary>
        /// Flags value 0 marks a key press; KEY_BREAK marks the matching release.
        /// </summary>
        private const ushort KEY_MAKE   = 0;
        private const ushort KEY_BREAK  = 0x0001;

        ///<summary>
        /// This function will send the software invoked attention sequence (SAS) Control+Alt+Delete.
        ///</summary>
        public unsafe static bool InjectSAS()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bSuccess = false;
            // Both handles start at IntPtr.Zero so the finally block can tell which resources were
            // actually acquired.
            IntPtr phChannel = IntPtr.Zero;
            IntPtr pInputData = IntPtr.Zero;

            try
            {
                // Open the keyboard channel.
                uint retError = Pica.OpenChannel(IntPtr.Zero, CHANNELCLASS.KEYBOARD, null, out phChannel);
                // On a nonzero open result nothing is built or sent; the error is only logged and
                // false is returned.
                if (retError == 0)
                {
                    // Setup Ctrl  + Alt + Del sequence in an array:
                    KEYBOARD_INPUT_DATA[] inputData = new KEYBOARD_INPUT_DATA[6];
                    // Keys go down as Ctrl, Alt, Del and come up as Del, Alt, Ctrl, so the release
                    // order mirrors the press order.
                    inputData[0].MakeCode = KEY_CTRL; inputData[0].Flags = KEY_MAKE;
                    inputData[1].MakeCode = KEY_ALT;  inputData[1].Flags = KEY_MAKE;
                    inputData[2].MakeCode = KEY_DEL;  inputData[2].Flags = KEY_MAKE;
                    inputData[3].MakeCode = KEY_DEL;  inputData[3].Flags = KEY_BREAK;
                    inputData[4].MakeCode = KEY_ALT;  inputData[4].Flags = KEY_BREAK;
                    inputData[5].MakeCode = KEY_CTRL; inputData[5].Flags = KEY_BREAK;
                    // Allocate unmanaged memory to hold the input data in a serialized byte array:
                    int length              = Marshal.SizeOf(inputData[0].GetType());
                    // For example, 12 bytes per record times 6 records gives a 72-byte buffer.
                    int totalByteCount      = length * inputData.Length;
                    // Buffer allocation
                    pInputData              = Marshal.AllocHGlobal(totalByteCount);
                    // Now we need to populate pInputData with the correct data from inputData.
                    byte* byteDataPtr       = (byte*)pInputData.ToPointer();
                    // Each record is written at the current pointer, which then moves on by one
                    // record size, so the records sit contiguously. fDeleteOld is false because
                    // the freshly allocated buffer holds no earlier structure to release.
                    for (int i = 0; i < inputData.Length; i++)
                    {
                        IntPtr pointerToData    = new IntPtr(byteDataPtr);
                        Marshal.StructureToPtr(inputData[i], pointerToData, false);
                        byteDataPtr             += length;
                    }
                    // Now send the data to the channel:
                    uint bytesReturned      = 0;
                    uint controlCode        = 0x80002803;
                    // Input only: no output buffer is supplied, and bytesReturned is not used
                    // afterwards.
                    retError = Pica.IOCTLChannel(phChannel, controlCode, pInputData, (uint)totalByteCount, IntPtr.Zero, 0, out bytesReturned);
                    if (retError == 0)      // ERROR_SUCCESS
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        bSuccess = false;
                        ft.Log(FunctionTraceLevel.PROD, "Pica.IOCTLChannel failed with error: {0}", retError);
                    }
                }
                else
                {
                    bSuccess = false;
                    ft.Log(FunctionTraceLevel.PROD, "Pica.OpenChannel failed with error: {0}", retError);
                }
            }
            finally
            {
                // The channel is closed only if the open returned a handle; a close error is
                // logged but does not change the result.
                if (phChannel != IntPtr.Zero)
                {
                    // Close the keyboard channel.
                    uint retError = Pica.CloseChannel(phChannel);
                    if (retError != 0)
                    {
                        ft.Log(FunctionTraceLevel.PROD, "Pica.CloseChannel failed with error: {0}", retError);
                    }
                }
                // The buffer is freed here even if marshaling threw, after which the exception
                // propagates to the caller.
                if (pInputData != IntPtr.Zero)
                {
                    // Free unmanaged pointer to the serialized input data:
                    Marshal.FreeHGlobal(pInputData);
                }
            }

            ft.Exit();

            return bSuccess;
        }
    }
} // namespace Obrotro.Portica
