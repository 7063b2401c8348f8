/*
 * Turns session events into fixed-layout command messages and writes them to an audio service's
 * named pipe. IsAvailable checks only whether the service is registered on this machine. Bind,
 * Unbind, NotifySuspended and NotifyResumed each fill one AudioCommand variant and pass it to
 * SendAudioCommand. SendAudioCommand opens a fresh pipe connection for every message and closes it
 * afterwards, so no state is shared between calls. Start, Stop and SetConfiguration do nothing and
 * report success.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// AudioRedirector 
    /// </summary>
    class AudioRedirector : SafeDispose, IVirtualChannelControl
    {
        private static readonly string AudioServiceName = "CtxAudioSrv";
        private static readonly string AudioPipeName = "CtxAudioServerPipe";
        /// <summary>
        /// The same value bounds both opening the pipe and writing the message in SendAudioCommand.
        /// </summary>
        private static readonly int PipeTimeout = 1000;

        /// <summary>
        /// Works like a C union: the command id takes the first four bytes, and every payload
        /// struct starts at offset 4 over the same bytes. Each payload is two UInt32 fields, so the
        /// message is 12 bytes whichever variant is filled. Setting one variant overwrites the
        /// others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct AudioCommand
        {
            [FieldOffset(0)]
            public AudioCommandId commandId; 

            [FieldOffset(4)]
            public AudioConnectInfo connect;

            [FieldOffset(4)]
            public AudioDisconnectInfo disconnect;

            [FieldOffset(4)]
            public AudioSuspendInfo suspend;

            [FieldOffset(4)]
            public AudioResumeInfo resume;
        }

         // Audio command Ids
        enum AudioCommandId : UInt32
        {
            LogonConnect = 1,      // this Logon connect
            LogoffDisconnect = 2,     // this client logoff and disconnect
            Suspend = 3,           // Suspend
            Resume = 4,            // Resume
        }

        /// <summary>
        /// Payload structs use the default sequential layout, so the session id comes first and the
        /// flag or reserved word second, matching how the union is read at offset 4.
        /// </summary>
        struct AudioConnectInfo
        {
            public UInt32     sessionId;
            public UInt32     logon;
        }

        struct AudioDisconnectInfo
        {
            public UInt32     sessionId;
            public UInt32     logoff;
        }

        struct AudioResumeInfo
        {
            public UInt32     sessionId;
            public UInt32     reserved;
        }

        struct AudioSuspendInfo
        {
            public UInt32     sessionId;
            public UInt32     reserved;
        }

        /// <summary>
        /// IsAvailable to check CtxAudioSrv is installed
        /// </summary>
        /// <returns></returns>
        public static bool IsAvailable()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool available = false;
            try
            {
                // Creating a ServiceController does not touch the service yet; the lookup happens
                // when Status is read below.
                using (ServiceController audioService = new ServiceController(AudioServiceName))
                {
                    if (audioService != null)
                    {
                        // Status is read only to force the lookup, and the value is thrown away.
                        // If the service is not installed, this read throws
                        // InvalidOperationException, so available stays false.
                        ServiceControllerStatus state = audioService.Status;
                        available = true;
                    }
                }
            } 
            catch (ArgumentException ex)
            {
                ft.Log(FunctionTraceLevel.Fail, "Exception:{0}", ex.ToString());
            }
            catch (Win32Exception ex)
            {
                ft.Log(FunctionTraceLevel.Fail, "Exception:{0}", ex.ToString());
            }
            catch (InvalidOperationException)
            {
                ft.Log(FunctionTraceLevel.Debug, "AudioRedirector not installed");
            }

            ft.Exit("Result:{0}", available);
            return available;
        }

        public AudioRedirector()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            ft.Exit();
        }

        public bool Start()
        {
            return (true);
        }

        public bool Stop()
        {
            return (true);
        }

        public bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // A new struct starts zeroed, so the unused overlapping bytes are zero before the
            // connect payload is written.
            AudioCommand intCommand = new AudioCommand();
            intCommand.commandId = AudioCommandId.LogonConnect;
            intCommand.connect.sessionId = bindInfo.LogonId;
            // Both fields of the connect payload are written, so all 12 bytes of the message are
            // set.
            intCommand.connect.logon = 1;

            bool fSuccess = SendAudioCommand(ref intCommand);
            
            ft.Exit("Result:{0}", fSuccess);
            return fSuccess;
        }

        public bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            
            AudioCommand intCommand = new AudioCommand();
            intCommand.commandId = AudioCommandId.LogoffDisconnect;
            intCommand.disconnect.sessionId = unbindInfo.LogonId;
            // Unbind mirrors Bind: a different command id with the same payload shape and the flag
            // word set to 1.
            intCommand.disconnect.logoff = 1;

            bool fSuccess = SendAudioCommand(ref intCommand);

            ft.Exit("Result:{0}", fSuccess);
            return fSuccess;
        }

        public bool NotifySuspended(UInt32 SessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AudioCommand intCommand = new AudioCommand();
            intCommand.commandId = AudioCommandId.Suspend;
            intCommand.suspend.sessionId = SessionId;
            // Suspend and Resume carry only the session id; the reserved word is sent as zero.
            intCommand.suspend.reserved = 0;

            bool fSuccess = SendAudioCommand(ref intCommand);

            ft.Exit("Result:{0}", fSuccess);
            return fSuccess;
        }

        public bool NotifyResumed(UInt32 SessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AudioCommand intCommand = new AudioCommand();
            intCommand.commandId = AudioCommandId.Resume;
            intCommand.resume.sessionId = SessionId;
            intCommand.resume.reserved = 0;

            bool fSuccess = SendAudioCommand(ref intCommand);

            ft.Exit("Result:{0}", fSuccess);
            return fSuccess;
        }

        public bool SetConfiguration()
        {
            return (true);
        }

        /// <summary>
        /// Returns true only when the pipe opens and the whole command is written. No reply is
        /// read, so success means the message was delivered, not that the service acted on it.
        /// </summary>
        private bool SendAudioCommand(ref AudioCommand audioCommand)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool fSuccess = false;
            // Message type and message read mode make each Write one discrete message on the pipe.
            using (NamedPipeClient audioPipe = NamedPipeClient.Open(AudioPipeName, PIPE_MODE.PIPE_TYPE_MESSAGE | PIPE_MODE.PIPE_READMODE_MESSAGE | PIPE_MODE.PIPE_WAIT,
                                                                        FILE_FLAGS.FILE_FLAG_OVERLAPPED, 
                                                                        PipeTimeout))
            {
                // If Open returns null, fSuccess stays false and only the exit trace records the
                // result.
                if (audioPipe != null)
                {
                    ft.Log("{0} Opened", AudioPipeName);

                    if (audioPipe.Write(audioCommand, PipeTimeout))
                    {
                        fSuccess = true;
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Fail, "Send AudioCommand failed");
                    }
                }
            }

            ft.Exit("Result:{0}", fSuccess);
            return fSuccess;
        }

        /// <summary>
        /// There is nothing to release, because each pipe is closed by its using block inside
        /// SendAudioCommand.
        /// </summary>
        override protected void SafeDisposeObj(bool disposing)
        {
        }
    }
}
