using System;
using System.Globalization;
using System.Text;

using System.Security.Principal;
using Obrotro.Diagnostics.Events.Library;


namespace CDE
{
#region End-'t traces
#endregion
    #region Function definitions
    #endregion
}

namespace CDE
{
    #region Event definitions
    #region Definition of IIcaStressEvent
      /// <summary>
      /// Component definition of IIcaStressEvent
      /// 
      /// CDE - Ica Test Harness Component to test all possible ICA configuration, ALMOST CHANGEABLE, DO NOT RENAME Guid or rename any definitions
      /// </summary>
    #region Event and Function Return type definitions
    #endregion
#pragma warning disable
    [global::Obrotro.Diagnostics.Events.Library.CdeCodeGeneration()]
    public static class IcaStressEvent
    {
        #region Constructor

        #endregion Constructor


        /// <summary>
        /// The enable check is looked up once, when the class is first used, and shared by every
        /// event method. A null delegate is treated as enabled, so every call then builds and emits
        /// its event.
        /// </summary>
        private static readonly global::Obrotro.Diagnostics.Events.Library.TraceIsEnabled IsEnabled = Tracing.GetIsEnabledDelegate(CdeStress.Cdf);

        /// <summary>
        /// Every event from this class goes out through this one callback at the Trace category and
        /// Info severity. Changing either here changes it for all events at once.
        /// </summary>
        private static void Trace(string trace) { CdeStress.Cdf.LogTrace(Obrotro.Diagnostics.Trace.Category.Trace, Obrotro.Diagnostics.Trace.SeverityLevel.Info, trace); }
        #region API Function Calls
        
        /// <summary>
        /// Definition of API function StartListening
        /// Tell CDE to start listening on all of its registered ports
        /// </summary>
        public static void StartListening(int iParam)
        {
            // Timing, formatting and emission all run inside this try, and any exception is
            // discarded. A tracing failure therefore never reaches the test step that raised the
            // event, and the event is silently lost. Every method below follows the same pattern.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                // Both clocks are read before the enable check and before any formatting. That way
                // they mark the moment of the call rather than the moment the XML was ready.
                // DateTime ticks count 100 ns units, so two events 1.5 ms apart differ by 15,000
                // ticks. startTicks and startCounter must keep their places in the ToXml call,
                // because the two values are passed separately.
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.StartListening", new string[] { "iParam" }, new string[] { "System.Int32" }, new string[] { iParam.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function StartListeningComplete
        /// Completion of API function StartListening
        /// </summary>
        public static void StartListeningComplete(int iParam)
        {
            // Emitted under its own literal name, StartListeningComplete. Its only payload is
            // iParam, so that value and the name are all a trace offers to pair it with
            // StartListening.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                // The event name, version string and parameter name are literals independent of
                // the method name. Renaming the method changes nothing in the trace, and editing
                // the literal changes what subscribers see.
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.StartListeningComplete", new string[] { "iParam" }, new string[] { "System.Int32" }, new string[] { iParam.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function StopListening
        /// Tell CDE to stop listening
        /// </summary>
        public static void StopListening(int iParam)
        {
            // Records StopListening with iParam as a System.Int32. Negative values are written
            // with a leading minus sign.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                // Timestamps are taken even when no subscriber is enabled. Only the XML building
                // and emission are skipped.
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.StopListening", new string[] { "iParam" }, new string[] { "System.Int32" }, new string[] { iParam.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function StopListeningComplete
        /// Completion of API function StopListening
        /// </summary>
        public static void StopListeningComplete(int iParam)
        {
            // Completion event for StopListening, carrying the same single iParam.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.StopListeningComplete", new string[] { "iParam" }, new string[] { "System.Int32" }, new string[] { iParam.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function IcaConnect
        /// Connect using the existing Wi
        /// </summary>
        public static void IcaConnect(uint iSessionId)
        {
            // Session events from here on carry iSessionId as System.UInt32, so the recorded value
            // is never negative. 0 is written as "0".
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnect", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function IcaConnectComplete
        /// Completion of API function IcaConnect
        /// </summary>
        public static void IcaConnectComplete(uint iSessionId)
        {
            // Completion event for IcaConnect, keyed by the same iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnectComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function IcaDisconnect
        /// </summary>
        public static void IcaDisconnect(uint iSessionId)
        {
            // Records IcaDisconnect. iSessionId is the only payload value.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.IcaDisconnect", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RequestLockWorkstation
        /// API to request server to lock the workstation
        /// </summary>
        public static void RequestLockWorkstation(uint iSessionId)
        {
            // Records the lock request, which comes before the WorkstationLock event in this
            // class's sequence.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RequestLockWorkstation", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function WorkstationLock
        /// API to indicate server that the workstation is locked
        /// </summary>
        public static void WorkstationLock(uint iSessionId)
        {
            // Records that the workstation is locked. Its only payload is iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.WorkstationLock", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function WorkstationUnlock
        /// API to indicated the workstation is unlocked
        /// </summary>
        public static void WorkstationUnlock(uint iSessionId)
        {
            // Records the unlock, with the same single iSessionId payload as WorkstationLock.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.WorkstationUnlock", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function IcaConnectionAcceptComplete
        /// </summary>
        public static void IcaConnectionAcceptComplete(uint iSessionId)
        {
            // Emitted under the name IcaConnectionAcceptComplete, with iSessionId as its only
            // value.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.IcaConnectionAcceptComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function SwitchDisplayToRemote
        /// Disconnect the lcoal display
        /// </summary>
        public static void SwitchDisplayToRemote(uint iSessionId)
        {
            // Records the switch to the remote display for iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToRemote", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function SwitchDisplayToRemoteComplete
        /// Completion of API function SwitchDisplayToRemote
        /// </summary>
        public static void SwitchDisplayToRemoteComplete(uint iSessionId)
        {
            // Completion event for SwitchDisplayToRemote.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToRemoteComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function SwitchDisplayToLocal
        /// </summary>
        public static void SwitchDisplayToLocal(uint iSessionId, int bRestoreConsole)
        {
            // The three arrays passed to ToXml are positional. Entry n of the names, type names
            // and values must describe the same parameter. Here index 0 is iSessionId as
            // System.UInt32 and index 1 is bRestoreConsole as System.Int32. Adding a parameter
            // means adding it to all three arrays, at the same index.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                // Values are formatted with the invariant culture so the text does not vary with
                // the machine's locale. A uint of 4294967295 is written as "4294967295", and an
                // int of -1 as "-1", with no group separators.
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToLocal", new string[] { "iSessionId", "bRestoreConsole" }, new string[] { "System.UInt32", "System.Int32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture), bRestoreConsole.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function SwitchDisplayToLocalComplete
        /// Completion of API function SwitchDisplayToLocal
        /// </summary>
        public static void SwitchDisplayToLocalComplete(uint iSessionId, int bRestoreConsole)
        {
            // bRestoreConsole is an int, not a bool, so any integer is recorded as it stands, e.g.
            // 2 or -1, not only 0 and 1.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                // Same two-parameter layout as SwitchDisplayToLocal. The arrays must stay in
                // matching order if either method changes.
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.SwitchDisplayToLocalComplete", new string[] { "iSessionId", "bRestoreConsole" }, new string[] { "System.UInt32", "System.Int32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture), bRestoreConsole.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function ExchangeTicketToCredential
        /// Call ExchangeTicketCredentials to extract credential data from the information in the supplied ICA file.
        /// </summary>
        public static void ExchangeTicketToCredential(uint iSessionId)
        {
            // Records the ticket-to-credential exchange. Only the session id is traced; no
            // credential data passes through this method.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.ExchangeTicketToCredential", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function ExchangeTicketToCredentialComplete
        /// </summary>
        public static void ExchangeTicketToCredentialComplete(uint iSessionId)
        {
            // Completion event for ExchangeTicketToCredential.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.ExchangeTicketToCredentialComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RequestAutoLogon
        /// API for server to validate the logon user
        /// </summary>
        public static void RequestAutoLogon(uint iSessionId)
        {
            // Records the auto-logon request for iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RequestAutoLogon", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function AutoLogonProcessed
        /// Indicate the server that the auto login has been processed
        /// </summary>
        public static void AutoLogonProcessed(uint iSessionId)
        {
            // Records that auto-logon was processed.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.AutoLogonProcessed", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function Cde_CalculateRSOP
        /// API to calculate the RSOP data
        /// </summary>
        public static void Cde_CalculateRSOP(uint iSessionId)
        {
            // Records the RSOP calculation request.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.Cde_CalculateRSOP", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function Cde_CalculateRSOPComplete
        /// </summary>
        public static void Cde_CalculateRSOPComplete(uint iSessionId)
        {
            // Completion event for Cde_CalculateRSOP, under its own literal name.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.Cde_CalculateRSOPComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function LogonUserEvent
        /// Event to announce the CDE logon event
        /// </summary>
        public static void LogonUserEvent(uint iSessionId)
        {
            // Records the logon announcement.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.LogonUserEvent", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function LogoffUserEvent
        /// Event to announce the CDE logoff event
        /// </summary>
        public static void LogoffUserEvent(uint iSessionId)
        {
            // Records the logoff announcement.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.LogoffUserEvent", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function GetLicense
        /// Get the license from the server
        /// </summary>
        public static void GetLicense(uint iSessionId)
        {
            // Records the license request.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.GetLicense", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function GetLicenseComplete
        /// License from server acquired and released
        /// </summary>
        public static void GetLicenseComplete(uint iSessionId)
        {
            // Completion event for GetLicense.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.GetLicenseComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RequestShellLaunch
        /// Call the api on server to launch the shell
        /// </summary>
        public static void RequestShellLaunch(uint iSessionId)
        {
            // Records the shell launch request.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RequestShellLaunch", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Completions
        
        /// <summary>
        /// Definition of API function Cde_ShellLaunchComplete
        /// Shell launch is complete by client
        /// </summary>
        public static void Cde_ShellLaunchComplete(uint iSessionId)
        {
            // Completion event for the shell launch. Its name carries the Cde_ prefix, unlike
            // RequestShellLaunch.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.Cde_ShellLaunchComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RequestShellTerminate
        /// Client is terminating the shell
        /// </summary>
        public static void RequestShellTerminate(uint iSessionId)
        {
            // Records the shell termination request.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RequestShellTerminate", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function ShellTerminateComplete
        /// Shell is terminated on server
        /// </summary>
        public static void ShellTerminateComplete(uint iSessionId)
        {
            // Records that the shell was terminated.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.ShellTerminateComplete", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function BrokenConnection
        /// Connection broken when client loses connectivity unintentionally
        /// </summary>
        public static void BrokenConnection(uint iSessionId)
        {
            // Records an unintended loss of connection, kept apart from the IcaDisconnect and
            // RdpDisconnect events.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.BrokenConnection", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function NewSessionCreated
        /// Announce New Session is created
        /// </summary>
        public static void NewSessionCreated(uint iSessionId)
        {
            // Records creation of the session identified by iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.NewSessionCreated", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function SessionDestroyed
        /// Announce Session is destroyed
        /// </summary>
        public static void SessionDestroyed(uint iSessionId)
        {
            // Records destruction of the session identified by iSessionId.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.SessionDestroyed", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RdpConnect
        /// Connect using the existing Wi
        /// </summary>
        public static void RdpConnect(uint iSessionId)
        {
            // Records RdpConnect. Its event name still uses the IIcaStressEvent prefix.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RdpConnect", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

        #region API Function Calls
        
        /// <summary>
        /// Definition of API function RdpDisconnect
        /// </summary>
        public static void RdpDisconnect(uint iSessionId)
        {
            // Records RdpDisconnect under the same IIcaStressEvent prefix.
            try
            {
                // indicate the start of the call
                long startCounter = HighResolutionTime.Now;
                long startTicks = DateTime.UtcNow.Ticks;

                // check for subscribers
                if (IsEnabled == null || IsEnabled(1, 0))
                {
                    // format the parameters as XML for the subscriber(s)
                    StringBuilder eventXml = Tracing.ToXml("7.26.0.0", startTicks, startCounter, null, "IcaEventDefinitions.IIcaStressEvent.RdpDisconnect", new string[] { "iSessionId" }, new string[] { "System.UInt32" }, new string[] { iSessionId.ToString(CultureInfo.InvariantCulture) });

                    // raise the event for the subscriber(s)
                    Tracing.TraceXmlBlob(Trace, eventXml);
                }
            }
            catch (Exception) { }
        }


        #endregion

    }
#pragma warning restore
    #endregion
    #endregion Definition of IIcaStressEvent
}
