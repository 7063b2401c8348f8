/*
 * Session-control and timer helpers for the per-session state machine. The session-control methods
 * do three jobs: they swap the session key, disconnect or log off the session through the Terminal
 * Services API while impersonating UserTokenHandle, and check the client encryption level against
 * policy. Timers (auto-logon, SAS warning and the two disconnected timers) share fields with the
 * rest of the class; each Start method stops or reuses the existing timer before arming it. Their
 * Elapsed handlers run on timer threads and either post a queued FSM event or call into
 * SessionManager. Registry readers, a byte-hash used to build a client hardware ID and an
 * Administrators-group check round out the helpers.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Runtime.InteropServices;
using Obrotro.Portica.Configuration;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Advapi32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.EventLog;
using Microsoft.Win32;

namespace Obrotro.Portica
{
	internal abstract partial class WinBaseFsm : FsmActiveFsm
	{
		#region Session control

		/// <summary>
		/// Changes session key on runtime.
		/// </summary>
		/// <param name="SessionKeyNew">The new session key.</param>
		public void SetBrokeredSessionKey(Guid SessionKeyNew)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			ft.Log(FunctionTraceLevel.Info, "Changing session key. Old SessionKey: {0} New SessionKey: {1}", SessionKey.ToString(), SessionKeyNew.ToString());

			// The old parameters are destroyed while SessionKey still holds the old value, and the
			// new ones are set only after the assignment, so this order must be kept.
			SessionParametersDestroySessionKey();
			SessionKey = SessionKeyNew;
			SessionParametersSetSessionKey();

			ft.Exit();
		}
		
		public void TriggerRemoteConsoleDisconnect()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			// The using block holds the container lock for the whole check-and-disconnect. A null
			// locked item or a null IcaSession is treated as a normal case, and no disconnect is
			// sent.
			using (LockedItem<IcaSession> pIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
			{
				if (pIcaSession != null && pIcaSession.Item != null)
				{
					pIcaSession.Item.TriggerDisconnect();
				}
				else
				{
					ft.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object (expected) => not triggering disconnect");
				}
			}
			ft.Exit();
		}

		internal void TriggerRemoteSessionDisconnect(bool synchronous)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// The zero-token exception below is thrown inside this try, so ft.Except catches and
			// logs it and it never reaches the caller.
			try
			{
				if (UserTokenHandle == IntPtr.Zero)
				{
					throw new InvalidOperationException("UserTokenHandle == IntPtr.Zero");
				}

				using(WindowsIdentity wi = new WindowsIdentity(UserTokenHandle))
				{
					using (wi.Impersonate())
					{
						// The disconnect runs under the user's identity; synchronous is passed
						// straight through as the wait flag. A failure is only logged, so the
						// caller gets no signal.
						if (!Wtsapi32.WTSDisconnectSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, synchronous))
						{
							int lastError = Marshal.GetLastWin32Error();
							ft.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSDisconnectSession: failed with last error: {0}", lastError);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		protected void TriggerSessionLogoff()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// Without a user token there is nothing to impersonate, so the logoff is sent as a
				// message to the session's registered SessionAgent instead of going through the
				// Terminal Services API.
				if (UserTokenHandle == IntPtr.Zero) // Hard logoff on PnAgent side
				{
					if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
					{
						ft.Log(FunctionTraceLevel.Info, "Sending MsgLogoffSessionReq to SessionAgent, SessionId={0}", SessionId);
						MsgLogoffSessionReq msg = new MsgLogoffSessionReq();
						Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
					}
					else
					{
						ft.Log(FunctionTraceLevel.Error, "SessionAgent is not registered, SessionId={0}", SessionId);
					}
				}
				else // Graceful logoff on PnAgent side
				{
					bool bRetVal = false;
					using (WindowsIdentity wi = new WindowsIdentity(UserTokenHandle))
					{
						using (wi.Impersonate())
						{
							// bWait is false, so the call does not wait for the logoff to finish.
							// The result is kept in bRetVal so it can be checked after
							// impersonation ends.
							bRetVal = Wtsapi32.WTSLogoffSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, false /*bWait*/);
						}
						if (!bRetVal)
						{
							int lastError = Marshal.GetLastWin32Error();
							ft.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSLogoffSession: failed with last error: {0}", lastError);
						}
					}
				}

			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}
			ft.Exit();
		}

		#endregion

		#region Helper methods
		
		/// <summary>
		/// Returns false only when the client level was read and is below the policy minimum. A
		/// NONE policy passes, and so does a failed read of the client value, because result stays
		/// true. Example: policy RC5_56 maps to CRYPT_LEVEL_RC5_56; a client at CRYPT_LEVEL_RC5_40
		/// fails, the error event is written, and the method returns false.
		/// </summary>
		protected bool IsEncryptionLevelOk(Int32 sessionId)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;
			
			bool result = true;

			// Get Encryption setting from policy/registry
			UInt32 number = (UInt32) _lastEncryptionLevel;			
			PolicyEL policyEncryptionLevel = (PolicyEL) number;

			if (PolicyEL.PN_ENCRYPTIONLEVEL_NONE == policyEncryptionLevel)
			{
				ft.Log(FunctionTraceLevel.Verbose, "Encryption level check: policy encryption level set to zero");				
			}
			// Get Encryption setting from PORTICA_Client subkey
			else if (configManager.GetNumberValue(ConfigClient.EncryptionLevel, ref number) != PicaErrorCode.PicaErrorCode_Success)
			{
				ft.Log(FunctionTraceLevel.Error, "Encryption level check: Could not retrieve client encryption level");				
			}
			else
			{
				ClientEL clientEncryptionLevel = (ClientEL)number;

				// Convert from the policy encryption value to client value
				ClientEL limitEncryptionLevel = ConvertToClientEL(policyEncryptionLevel);

				// Compare. negotiated must be >= limit
				if (clientEncryptionLevel >= limitEncryptionLevel)
				{
					ft.Log(FunctionTraceLevel.Verbose, "Encryption level check: passed");
				}
				else
				{
					ft.Log(FunctionTraceLevel.Error, "Encryption level check: client encryption level too low Client: {0} Policy: {1}", clientEncryptionLevel, limitEncryptionLevel);
					ObrotroProvider.EventWriteErrorEncryptionLevelTooLow("");
					result = false;
				}
			}

			ft.Exit("Result: {0}", result);
			return result;
		}



		/// <summary>
		/// The conversion from the IDL policy encryption level is 
		/// required because the signed PorticaServer.idl and stackctrl
		/// utility are deliverd at different times.
		/// </summary>
		/// <param name="policyEncryptionLevel">The polic encrptiopn level.</param>
		/// <returns>The corresponding client encryption level.</returns>
		protected ClientEL ConvertToClientEL(PolicyEL policyEncryptionLevel)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			ClientEL clientEncryptionLevel = ClientEL.CRYPT_LEVEL_NONE;

			switch (policyEncryptionLevel)
			{
				case PolicyEL.PN_ENCRYPTIONLEVEL_NONE:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_NONE;
					break;
				case PolicyEL.PN_ENCRYPTIONLEVEL_BASIC:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_BASIC_NONE;
					break;
				case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_LOGIN:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_RC5_0; 
					break;
				case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_40:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_RC5_40;
					break;
				case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_56:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_RC5_56;
					break;
				case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_128:
					clientEncryptionLevel = ClientEL.CRYPT_LEVEL_RC5_128;
					break;
				// An unknown policy value is logged and falls through to CRYPT_LEVEL_NONE, the
				// value set before the switch.
				default:
					ft.Log(FunctionTraceLevel.Error, "Invalid encryption level: {0}", policyEncryptionLevel);
					break;
			}

			ft.Exit("Result: {0}", clientEncryptionLevel);
			return clientEncryptionLevel;
		}
		
		/// <summary>
		/// Extracts the name that follows a leading '#'. Example: #"Notepad" args finds the closing
		/// quote at index 9 and returns Substring(2, 7), which is Notepad. #Calc returns Calc. A
		/// missing closing quote, or an empty pair #"", returns everything after '#', including the
		/// opening quote. Input without a leading '#', or of length 1 or less, returns an empty
		/// string. A null input throws before any check.
		/// </summary>
		private string ParsePublishedName(string initialProgram)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose,
				"initialProgram: {0}", initialProgram);

			string publishedName = string.Empty;

			if (initialProgram.Length > 1 && initialProgram[0] == '#')
			{
				if (initialProgram.Length > 2 && initialProgram[1] == '\"')
				{
					int quoteIdx = initialProgram.IndexOf('\"', 2);
					if (quoteIdx > 2)
					{
						publishedName = initialProgram.Substring(2, quoteIdx - 2);
					}
					else
					{
						publishedName = initialProgram.Substring(1);
					}
				}
				else
				{
					publishedName = initialProgram.Substring(1);
				}
			}

			ft.Exit();
			return publishedName;
		}

		// Start the connection and idle timers - should be called on
		// initial connection and on reconnect
		protected void StartConnectionAndIdleTimers()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// If the locked item or its IcaSession is null, the dereference throws inside the
				// try; the catch logs it and callers see no failure.
				using (LockedItem<IcaSession> pIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
				{
					pIcaSession.Item.InitializeConnectionTimers(SessionId);
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}		
		
		// Reads the AutoLogon timeout (in milliseconds) from the given registry key
		//
		private int AutoLogonTimeout(string registryKeyStr)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			int timeOut = 0;

			try
			{
				using (RegistryKey winStationKey = Registry.LocalMachine.OpenSubKey(registryKeyStr))
				{
					if (winStationKey != null)
					{
						object autoLogonTimeout = winStationKey.GetValue("AutoLogonTimeout");
						if (autoLogonTimeout != null && winStationKey.GetValueKind("AutoLogonTimeout") == RegistryValueKind.DWord)
						{
							int timeoutSeconds = (int)autoLogonTimeout;
							if (timeoutSeconds > 0 && timeoutSeconds < 3600)
							{
								timeOut = timeoutSeconds * 1000;
							}
						}
					}
					else
					{
						ft.Log(FunctionTraceLevel.Warning, "Unable to retrieve registry key: {0}", registryKeyStr);
					}
				}
			}
			catch (Exception exc)
			{
				ft.Except(exc);
			}
			finally
			{
				ft.Log(FunctionTraceLevel.Info, "Result: {0}", timeOut);
				ft.Exit();
			}
			
			return timeOut;
		}

		// Fetches AutoLogon timeout value from the registry
		private int AutoLogonTimeoutValue()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			const string winStationsRegRootPolicy = @"SOFTWARE\Policies\Obrotro\Portica";
			const string winStationsRegRoot = @"SOFTWARE\Obrotro\Portica";

			// timeOut starts at the default, so an exception thrown before the registry reads
			// still returns the default. An exception thrown after a read returns that read's
			// value.
			int timeOut = AutoLogonTimeoutDefault;
		
			try
			{
				// The product key is read first, so a valid value there wins over the Policies
				// key. Example: nothing under the product key and 120 under Policies gives 120000.
				timeOut = AutoLogonTimeout(winStationsRegRoot);
				if (timeOut > 0)
				{
					ft.Log("autoLogonTimeout value found in PORTICA key - returning {0} ", timeOut);
				}
				else
				{
					timeOut = AutoLogonTimeout(winStationsRegRootPolicy);
					if (timeOut > 0)
					{
						ft.Log("autoLogonTimeout value found in Policies key - returning {0} ", timeOut);
					}
				}
	
				if (timeOut <= 0)
				{
					timeOut = AutoLogonTimeoutDefault;
					ft.Log("autoLogonTimeout entry was not found in registry using default value instead.");
				}
            }
			catch (Exception ex)
			{
				ft.Except(ex);
			}
			finally
			{
				ft.Log(FunctionTraceLevel.Info, "Result: {0}", timeOut);
				ft.Exit();
			}
			
            return timeOut;
		}
						
		protected void StartAutoLogonTimer()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				int timeout = AutoLogonTimeoutValue();

				ft.Log(FunctionTraceLevel.Info, "AutoLogonTimerTimeout (in seconds): {0}", timeout / 1000);

				// Any existing timer is stopped and closed before a new one replaces the field, so
				// two auto-logon timers are never live at once.
				if (_autoLogonTimer != null)
				{
					StopAutoLogonTimer();
				}

				// The timer is one-shot (AutoReset false): it fires once after the timeout, and
				// AutoLogonTimerPoll then handles the expiry. System.Timers.Timer throws for an
				// interval of zero or less; the catch would log that and no timer would start.
				_autoLogonTimer = new System.Timers.Timer((double)timeout);
				_autoLogonTimer.AutoReset = false;
				_autoLogonTimer.Elapsed += new ElapsedEventHandler(AutoLogonTimerPoll);
				_autoLogonTimerStartingTime = System.DateTime.UtcNow;
				_autoLogonTimer.Start();
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}
		
		// Stop the AutoLogon Timer
		//
		protected void StopAutoLogonTimer()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				if (_autoLogonTimer != null)
				{
					_autoLogonTimer.Stop();
					_autoLogonTimer.Close();
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		// AutoLogonTimer expiration processing
		private void AutoLogonTimerPoll(object sender, ElapsedEventArgs e)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				FsmEvent autoLogonTimerEvent = new FsmEvent(EventIds.AutoLogonTimeoutCmd);
				ft.Log(FunctionTraceLevel.Info, "AutoLogonTimer expired => trigger Disconnect for RemoteConsole");

				ft.AOLogSupport(FunctionTraceLevel.Warning, "ICA CONNECTION - AutoLogonTimer expired. Connection might fail! Please increase the AutoLogonTimeout value in the registry and/or troubleshoot with regards to issues with slow Logon Scripts or Profile loading");

				StopAutoLogonTimer();

				PostQueuedEvent(autoLogonTimerEvent);
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}
		
		/*
         * startSasWarningTimer
         * 
         * This method creates a SasWarningTimer object that alerts if RLP fails to cancel SAS within the configured timeout.
         * 
         *
         * Return Value
         *	TRUE	- Success
         *	FALSE	- Fail
         */
		private bool StartSasWarningTimer()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			bool bRetVal = false;

			try
			{
				// RpcaTimeOut is in seconds. Example: 30 gives a 30000 ms one-shot timer. A value
				// of 0 or less makes the Timer constructor throw, and the method returns false.
				int timerTimeout = 1000 * RemotePc.RpcaTimeOut; //N *1000 milliseconds
				if (_SasWarningTimer != null)
				{
					StopSasTimer();
				}
				_SasWarningTimer = new System.Timers.Timer(timerTimeout);
				_SasWarningTimer.AutoReset = false;
				_SasWarningTimer.Elapsed += new ElapsedEventHandler(OnSasWarningTimer_Elapsed);
				
				_SasWarningTimer.Start();
				bRetVal = true;
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
			return bRetVal;
		}

		/*
        * stopSasTimer
        * 
        * This method stops and releases the SasWarningTimer object, if any.
        */
		private void StopSasTimer()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				if (_SasWarningTimer != null)
				{
					_SasWarningTimer.Stop();
					_SasWarningTimer.Close();
					// The field is cleared so StartSasWarningTimer and later Stop calls see that
					// no timer exists.
					_SasWarningTimer = null;
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		/*
        * On_SasWarningTimer_Elapsed
        * 
        * This is a callback function when SasWarningTimer expires, which means RLP failed to process SAS in time.
        * In LocalUserWins mode the remote console is disconnected.
        */
		protected void OnSasWarningTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			try
			{
				// Acts only when StopSasWarning returns true. A false return is logged as the
				// timer expiring around the moment the SAS was cancelled.
				if (StopSasWarning() == true)
				{
					if (RemotePc.RpcaMode == RpcaModes.LocalUserWins)
					{
						//Only disconnect RemoteConsole in LocalUserWins mode
						ft.Log("Triggering a remote console disconnect");
						TriggerRemoteConsoleDisconnect();
					}
				}
				else
				{
					ft.Log("SasTimer expired, around same time when Sas was cancelled.... It's normal");
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}
			ft.Exit();
		}

		// Start the disconnected timer
		protected void StartDisconnectedTimer(DisconnectTimerPolicy disconnectTimerPolicy)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// If the policy is unrecognised, timerEnabled stays false, so no timer is started or
			// changed.
			bool timerEnabled = false;
			UInt32 minutes = 24 * 60;
			Timer currentTimer = null ;
			IcaMiscellaneaAccessors pMisc = new IcaMiscellaneaAccessors(SessionId);
			try
			{
				switch (disconnectTimerPolicy)
				{
					case DisconnectTimerPolicy.Session:
						timerEnabled = pMisc.EnableSessionDisconnectTimer;
						currentTimer = _disconnectedTimer;
						break;
					case DisconnectTimerPolicy.RemotePC:
						timerEnabled = pMisc.EnableRemotePCDisconnectTimer;
						currentTimer = _remotePCdisconnectedTimer;
						break;
					default:
						ft.Log(FunctionTraceLevel.Error, "Policy is not set, this should never happen => do nothing");
						break;
                }

                // Retrieve the value for disconnected timer timeout
				minutes = (UInt32)pMisc.SessionDisconnectTimerPeriod;

				ft.Log(FunctionTraceLevel.Info, "DisconnectedTimerEnabled: {0} DisconnectedTimerTimeout (in minutes): {1}", timerEnabled, minutes);
                
				if (timerEnabled)
				{

					if (null == currentTimer)
					{
						//This is a new timer
						currentTimer = new Timer(60000);  // 1 minute
						currentTimer.AutoReset = true;

						ft.Log("DisconnectedTimerTimeout = {0}", _disconnectedTimerTimeout);

						if (DisconnectTimerPolicy.RemotePC == disconnectTimerPolicy)
						{
							currentTimer.Elapsed += new ElapsedEventHandler(RemotePCDisconnectedTimerPoll);
							_remotePCdisconnectedTimer = currentTimer;
						}
						else
						{
							currentTimer.Elapsed += new ElapsedEventHandler(DisconnectedTimerPoll);
							_disconnectedTimer = currentTimer;
						}
					}

					_disconnectedTimerTimeout = System.TimeSpan.FromMinutes((double)minutes);

					// A zero period polls every 100 ms, so the first tick already exceeds a zero
					// timeout and logs off almost at once. A later call with a non-zero period
					// restores the one-minute interval.
					if (0 == minutes)
					{
						// This is done to trigger immediate action
						currentTimer.Interval = 100;
					}
					else
					{
						if (currentTimer.Interval == 100)
						{
							currentTimer.Interval = 60000;
						}
					}

					// Each call records a fresh start time for the chosen timer, so calling again
					// (for example on a new disconnect) restarts the countdown.
					if (DisconnectTimerPolicy.RemotePC == disconnectTimerPolicy)
					{
						_remotePCDisconnectedTimerStartingTime = System.DateTime.UtcNow;
					}
					else
					{
						_disconnectedTimerStartingTime = System.DateTime.UtcNow;
					}
					currentTimer.Start();
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		// Stop the disconnect timer
		protected void StopDisconnectedTimer(Timer currentTimer)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				if (currentTimer != null)
				{
					currentTimer.Stop();
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		// Disconnected timer expiration processing
		private void DisconnectedTimerPoll(object sender, ElapsedEventArgs e)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// workaround to avoid missing disconnection
				if ((true == _disconnectedTimer.Enabled) && 
					((System.DateTime.UtcNow - _disconnectedTimerStartingTime) > _disconnectedTimerTimeout))
				{
					// no need to generate the event
					_disconnectedTimer.Stop();
					ft.Log(FunctionTraceLevel.Info, "DisconnectedTimer expired => trigger Disconnected RemoteConsole Logoff");
					Singleton<SessionManager>.Instance.LogoffRemoteConsoleUser();
					ObrotroProvider.EventWriteErrorDisconTimerExpired("");
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		protected void RemotePCDisconnectedTimerPoll(object sender, ElapsedEventArgs e)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// Mirrors DisconnectedTimerPoll for the RemotePC timer, using its own start time
				// but the shared _disconnectedTimerTimeout. On expiry it calls
				// RemotePCLogoffConsoleUser.
				if (true == _remotePCdisconnectedTimer.Enabled)
				{
					TimeSpan difference =System.DateTime.UtcNow - _remotePCDisconnectedTimerStartingTime;
					ft.Log("elapsedTime = {0}, DisconnectedTimerTimeout = {1}", difference.TotalMilliseconds, _disconnectedTimerTimeout);
					if (difference > _disconnectedTimerTimeout)
					{
						_remotePCdisconnectedTimer.Stop();
						ft.Log(FunctionTraceLevel.Info, "RemotePCDisconnectedTimer expired => trigger Console Logoff");
						Singleton<SessionManager>.Instance.RemotePCLogoffConsoleUser();
						ObrotroProvider.EventWriteErrorDisconTimerExpired("");
					}
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Exit();
		}

		/// <summary>
		/// Consumes the locked-before-disconnect flag: it returns true at most once per time the
		/// flag is set, then clears it. When the feature is disabled it returns false without
		/// tracing and leaves the flag untouched.
		/// </summary>
		protected bool KeepLockOnReconnect()
		{
			bool keepLockOnReconnect = false;
			if (PorticaService.IsKeepLockOnReconnectEnabled)
			{
				FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

				if (_bSessionLockedBeforeDisconnect)
				{
					_bSessionLockedBeforeDisconnect = false;
					keepLockOnReconnect = true;
				}
				
				ft.Log(FunctionTraceLevel.Info, "Result: {0}", keepLockOnReconnect);
				ft.Exit();
			}
			return keepLockOnReconnect;
		}

		protected bool AlwaysPromptForCredentials()
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			bool result = false;
			try
			{
				// A positive AutoLogon DWORD in the product key returns false at once, before the
				// policy is checked. The finally block still logs the result and exits the trace.
				using (RegistryKey winStationKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
				{
					if (winStationKey != null)
					{
						object autoLogon = winStationKey.GetValue("AutoLogon");
						if (autoLogon != null && winStationKey.GetValueKind("AutoLogon") == RegistryValueKind.DWord)
						{
							if ((int)autoLogon > 0)
							{
								ft.Log(FunctionTraceLevel.Info, @"'HKLM\SOFTWARE\Obrotro\Portica\AutoLogon' registry value is set to non-zero => return false");
								return false; // if prompt for credentials is ignored, we can return false. Otherwise check for the policy
							}
						}
					}
				}
				
				using (RegistryKey winStationKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services"))
				{
					if (winStationKey != null)
					{
						object fPromptForPassword = winStationKey.GetValue("fPromptForPassword");
						// Only a positive fPromptForPassword DWORD counts. A missing key, a
						// missing value or another value kind leaves result false.
						if (fPromptForPassword != null && winStationKey.GetValueKind("fPromptForPassword") == RegistryValueKind.DWord)
						{
							if ((int)fPromptForPassword > 0)
							{
								result = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}
			finally
			{
				ft.Log(FunctionTraceLevel.Info, "Result: {0}", result);
				if (result == true)
				{
					ft.AOLogSupport(FunctionTraceLevel.Warning, "ICA CONNECTION - Always prompt for credentials is enabled in the Registry. This could break SSO and the connection might fail.");
				}
				else
				{
					ft.AOLogSupport(FunctionTraceLevel.Verbose, "ICA CONNECTION - Always prompt for credentials is not enabled in the Registry.");
				}
				ft.Exit();
			}

			return result;
		}
		
		protected uint GenerateRemoteSessionClientHardwareID(String clientName, String clientIp)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			ft.Log("ClientName: {0} ClientId: {1}", clientName, clientIp);
			uint crc = 0;
			try
			{
				// The two hashes are added with uint wrap-around. A null or empty name or IP adds
				// 0, so two empty inputs give 0.
				crc = this.GenerateCrc(clientName) + this.GenerateCrc(clientIp);
			}
			catch (Exception ex)
			{
				ft.Except(ex);
			}

			ft.Log("RemoteSession Generated ClientHardwareID: {0}", crc);			
			ft.Exit();
			return crc;
		}
		
		/// <summary>
		/// Hashes the UTF-16LE bytes of the input. magic shifts in one byte per step and keeps only
		/// the last four, and the cube of each step is XORed into the sum; all multiplications wrap
		/// modulo 2^32. Example: "A" is bytes 0x41, 0x00. Step one gives a cube of 274625
		/// (0x000430C1). Step two sets magic to 0x4100, whose cube is 0xC1000000. The result is
		/// 0xC10430C1. Null or empty input returns 0.
		/// </summary>
		protected uint GenerateCrc(String sourceInput)
		{
			uint sumCrc = 0;
			if (!(String.IsNullOrEmpty( sourceInput)))
			{
				UInt32 magic = 0;
				byte[] dataBytes = new UnicodeEncoding().GetBytes(sourceInput);
				int length = dataBytes.Length;

				for (int i = 0; i < length; ++i)
				{
					magic = (magic << 8) | dataBytes[i];
					sumCrc ^= (magic * magic * magic);
				}
			}
			return sumCrc;
		}

		protected Boolean IsUserPartOfAdministratorsGroup(IntPtr userTokenHandle)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// This check sits outside the try, so a zero handle throws ArgumentException to the
			// caller instead of returning false.
			if (userTokenHandle == IntPtr.Zero)
			{
				throw new ArgumentException("userTokenHandle == IntPtr.Zero");
			}
	
			Boolean result = false;
			IntPtr tokenElevationTypePtr = IntPtr.Zero;
			IntPtr linkedTokenPtr = IntPtr.Zero;
			IntPtr linkedToken = IntPtr.Zero;

			try
			{
				// The elevation type is a 4-byte enum, so one Int32-sized buffer receives it.
				UInt32 tokenInfoSize = sizeof(Int32);
				tokenElevationTypePtr = Marshal.AllocHGlobal((int)tokenInfoSize);
				
				// Retrieve token elevation type.
				Advapi32.TOKEN_ELEVATION_TYPE tokenElevationType;
				if (!Advapi32.GetTokenInformation(userTokenHandle, Advapi32.TOKEN_INFORMATION_CLASS.TokenElevationType, tokenElevationTypePtr, tokenInfoSize, out tokenInfoSize))
				{
					int lastError = Marshal.GetLastWin32Error();
					ft.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation(TokenElevationType) failed with last error: {0}", lastError);
					throw new ApplicationException("Advapi32.GetTokenInformation(TokenElevationType) failed with last error: " + lastError);
				}
				tokenElevationType = (Advapi32.TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(tokenElevationTypePtr);

				ft.Log(FunctionTraceLevel.Verbose, "TokenElevationType: {0}", tokenElevationType);
				
				// If the token is limited, get the linked token. The linked token represents the elevated user. 
				if (tokenElevationType == Advapi32.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
				{
					// TokenLinkedToken returns a single handle, so the buffer is pointer-sized.
					tokenInfoSize = (UInt32)IntPtr.Size;
					linkedTokenPtr = Marshal.AllocHGlobal((int)tokenInfoSize);
							
					if (!Advapi32.GetTokenInformation(userTokenHandle, Advapi32.TOKEN_INFORMATION_CLASS.TokenLinkedToken, linkedTokenPtr, tokenInfoSize, out tokenInfoSize))
					{
						int lastError = Marshal.GetLastWin32Error();
						ft.Log(FunctionTraceLevel.Error, "Advapi32.GetTokenInformation(TokenLinkedToken) failed with last error: {0}", lastError);
						throw new ApplicationException("Advapi32.GetTokenInformation(TokenLinkedToken) failed with last error: " + lastError);
					}
					
					// Use impersonation to check the role with the elevated token.
					linkedToken = Marshal.ReadIntPtr(linkedTokenPtr);
					using (WindowsIdentity wi = new WindowsIdentity(linkedToken))
					{
						result = (new WindowsPrincipal(wi)).IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
					}
				}
				// If the token is not limited, the group check is safe.
				else
				{
					using (WindowsIdentity wi = new WindowsIdentity(userTokenHandle))
					{
						result = (new WindowsPrincipal(wi)).IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, including either GetTokenInformation error, is logged and leaves
				// result false.
				ft.Except(ex);
			}
			finally
			{
				// Cleanup
				if (tokenElevationTypePtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(tokenElevationTypePtr);
					tokenElevationTypePtr = IntPtr.Zero;
				}
				if (linkedTokenPtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(linkedTokenPtr);
					linkedTokenPtr = IntPtr.Zero;
				}
				// The linked token is a new handle returned by GetTokenInformation, so it is
				// closed here along with both unmanaged buffers, whether the check succeeded or
				// not.
				if (linkedToken != IntPtr.Zero)
				{
					Kernel32.CloseHandle(linkedToken);
				}
			}

			ft.Log(FunctionTraceLevel.Verbose, "IsUserPartOfAdministratorsGroup: {0}", result);
			ft.Exit();
			return result;
		}

		#endregion
	}
}
