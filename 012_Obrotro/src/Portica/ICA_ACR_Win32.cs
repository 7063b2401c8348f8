/*
 * Generates, stores and checks an auto client reconnect cookie for the ICA session, and builds a
 * JSON-shaped string of VDA certificate and feature data. SetupForUser, under _acrLock, asks Pica
 * for a fresh cookie and pushes it into the current session's client stack: a capability query
 * IOCTL runs first, then the set IOCTL. CheckIfValidConnection compares a cookie offered on
 * reconnect with the stored one and arms a one-shot flag that the next SetupForUser turns into a
 * success event naming the user. Every policy property builds a new group policy accessor on each
 * read. VdaAuthInfoClass checks a registry override for each feature flag before falling back to
 * group policy, then combines the flags with a registry-stored CA certificate.
 */
namespace Obrotro.Portica
{
	using System;
	using Obrotro.Portica.ICA;
	using Utils.Diagnostics;
	using Obrotro.Utils.Kernel32;
	using System.Reflection;
	using Base;
	using System.Security.Principal;

	///<summary>
	/// Manages the auto client reconnect cookie of the ICA session
	///</summary>
	internal class Acr
	{
		/// <summary>
		/// 300 * 1000 = 300000, which is 300 scaled by the same factor of 1000 that
		/// TransientTimeout applies to the policy value.
		/// </summary>
		public const uint DefaultTransientTimeout = (300 * 1000);
		/// <summary>
		/// The current cookie; a default-constructed value means no active cookie, as ClearCookie
		/// sets it and ValidCookieAvailable tests for it.
		/// </summary>
		private ACRCOOKIE _acrCookie;
		/// <summary>
		/// Serializes access to _acrCookie and _acrSuccessEventToLog across SetupForUser,
		/// ClearCookie, CheckIfValidConnection and the SuccessEventToLog setter.
		/// </summary>
		private Object _acrLock;
		/// <summary>
		/// One-shot flag: CheckIfValidConnection sets it from the LogEvents policy, and
		/// SetupForUser writes one success event and clears it.
		/// </summary>
		private bool _acrSuccessEventToLog;
		
		public Acr()
		{
			_acrLock = new Object();
		}

		///<summary>
		/// Returns whether this server is allowing an ACR connection
		///</summary>
		public static bool Enabled
		{
			get 
			{
				// A fresh accessor is built on each read, so a policy change shows up at the next
				// access without restarting anything.
				return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().AllowAutoClientReconnect;
			}
		}

		public static uint TransientTimeout
		{
			get 
			{
				// Converts the policy value by multiplying it by 1000 before the cast; for
				// example, a policy value of 180 gives 180000.
				return (uint)(new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().ACRTimeout * 1000);
			}
		}

		public static bool RequiresReauthentication
		{
			get
			{
				// True only for the REQUIRE_AUTHENTICATION enum value; any other value gives
				// false.
				return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().ACRRequireAuth == Obrotro.GroupPolicy.GpfxObjects.ACRRequireAuthEnum.REQUIRE_AUTHENTICATION;
			}
		}

		public static bool SessionReliabilityEnabled
		{
			get
			{
				return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().AcceptSessionReliabilityConnections;
			}
		}

		public static bool LogEvents
		{
			get 
			{
				// True only for LOG_EVENTS; this result feeds the success flag in
				// CheckIfValidConnection.
				return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().ACRLogEvents == Obrotro.GroupPolicy.GpfxObjects.ACRLogEventsEnum.LOG_EVENTS;
			}
		}

		public bool SuccessEventToLog
		{
			get
			{
				return _acrSuccessEventToLog;
			}
			set
			{
				// The write takes the same lock as the methods that consume and arm the flag.
				lock(_acrLock)
				{
					_acrSuccessEventToLog = value;
				}
			}
		}

		/// <summary>
		/// Generates and installs a new cookie only while ACR is enabled, then writes any pending
		/// success event; it returns true whatever the cookie setup result.
		/// </summary>
		public bool SetupForUser (
				String domain,
				String username
				)
		{
			FunctionTrace t		 = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			lock(_acrLock)
			{
                if (Enabled)
                {
                    SetupNewCookie();
                }

                if (_acrSuccessEventToLog)
                {
                    _acrSuccessEventToLog = false;
                    string[] ss = new string[1];
                    System.Text.StringBuilder msg = new System.Text.StringBuilder();
                    msg.Append(domain);
                    msg.Append(@"\");
                    msg.Append(username);
                    ss[0] = msg.ToString();
                    Obrotro.Portica.EventLog.ObrotroProvider.EventWriteErrorAcrReconnectSucceeded(msg.ToString());
                }
            }
			t.Exit();
			return true;
		}


		/// <summary>
		/// Creates a new cookie with new random parameters and stores it in this object
		/// </summary>
		///  
		/// <returns>whether there is now an active cookie in this object</returns>
		private bool SetupNewCookie()
		{
			// Callers must hold _acrLock, because this method overwrites _acrCookie; SetupForUser
			// calls it inside its lock.
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			bool status = false;
			uint picaResult;
			// The generated cookie is written straight into the stored field by ref; a nonzero
			// result counts as failure, and the status then stays false.
			picaResult = Pica.PICAGenerateCookie(ref _acrCookie);
			if (picaResult != 0)
			{
				t.Log(FunctionTraceLevel.Error, "PICAGenerateCookie failed.");
			}
			else
			{
				t.Log(FunctionTraceLevel.Info, "PICAGenerateCookie succeeded.");

				// The session singleton's locked item keeps the session locked while its stack is
				// read and the cookie is sent; disposing it at the end of the using block releases
				// the session.
				using (LockedItem<IcaSession> lockedSesison = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
				{
					if (null != lockedSesison)
					{

						IcaClientStack stack = lockedSesison.Item.Stack;
						if (null != stack)
						{
							// Status becomes true only when a session and its stack both exist and
							// SetCookie succeeds; otherwise the cookie is kept locally but never
							// reaches the kernel.
							status = SetCookie(stack, ref _acrCookie);
						}
					}
				}

				t.Log(FunctionTraceLevel.Info, "IcaSession.SetCookie returned.");
			}
			
			t.Exit();
			return status;
		}

		public void ClearCookie()
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			lock(_acrLock)
			{
				// Resetting to the default value makes ValidCookieAvailable reject every offered
				// cookie until SetupForUser generates a new one.
				_acrCookie = new ACRCOOKIE();
			}
			t.Exit();
		}

		/// <summary>
		/// The flag is cleared first so that a stale arm from an earlier call cannot carry over.
		/// With ACR disabled the method returns false and leaves the flag false; with ACR enabled
		/// the flag is then set from the LogEvents policy.
		/// </summary>
		public bool CheckIfValidConnection(ref ACRCOOKIE cookie)
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			bool valid = false;

			lock(_acrLock)
			{
				_acrSuccessEventToLog = false;
				if (Enabled)
				{
					valid = ValidCookieAvailable(ref cookie);
					_acrSuccessEventToLog = LogEvents;
				}
			}
			t.Exit();
			return valid;
		}

		/// <summary>
		/// Callers must hold _acrLock; the only caller shown, CheckIfValidConnection, calls it
		/// inside the lock.
		/// </summary>
		private bool ValidCookieAvailable(ref ACRCOOKIE cookie)
		{
			bool cookiesMatch = false;
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			// A match needs a non-default stored cookie equal to the offered one, so a default
			// stored cookie never matches, not even a default offered cookie.
			if (!_acrCookie.Equals(new ACRCOOKIE()) && _acrCookie.Equals(cookie))
			{
				t.Log("Cookies are equal!");
				cookiesMatch = true;
			}
			else
			{
				t.Log("Cookies don't match.");
				// The bad-cookie event is written only when a real cookie was stored; a mismatch
				// against an empty stored cookie is only traced.
				if (_acrCookie.Equals(new ACRCOOKIE()))
				{
					t.Log("Default cookies on either side - no need to log.");
				}
				else
				{
					Obrotro.Portica.EventLog.ObrotroProvider.EventWriteErrorAcrReconnectFailedBadCookie("");
				}
			}
			t.Exit("Return {0}", cookiesMatch);
			return cookiesMatch;
		}

		/// <summary>
		/// SetCookie sets an ACRCOOKIE in the kernel if it is an ICA 2.0 session and has client adaptor. 
		/// It returns false if the kernel doesn't support ACRCOOKIE.
		/// </summary>
		/// <param name="stack">An instance of IcaClientStack class</param>
		/// <param name="cookie">An reference to ACRCOOKIE structure</param>
		/// <returns>falase in case of failure</returns>
		public static bool SetCookie(IcaClientStack stack, ref ACRCOOKIE cookie)
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			uint OutLength = 0;
			bool status = false;
			// The capability query gates the set. If the IOCTL fails or reports version 0, false
			// is returned and ICA_SET_COOKIE is never sent.
			status = QueryCookieCapability(stack, out OutLength);
			if (status)
			{
				// The cookie is copied into unmanaged memory and passed as the IOCTL input, with
				// no output buffer.
				using (UnmanagedBuffer buf = UnmanagedBuffer.AllocCopy<ACRCOOKIE>(cookie, MethodInfo.GetCurrentMethod()))
				{
					status = stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_COOKIE, buf, null);
				}
			}
			t.Exit("{0}, return {1}", MethodInfo.GetCurrentMethod(), status.ToString());
			return status;
		}
		/// <summary>
		/// QueryCookieCapability sends a query to the kernel to get ACRCOOKIE capability information.
		/// It returns false if the kernel doesn't support ACRCOOKIE.
		/// </summary>
		/// <param name="stack">An instance of IcaClientStack class</param>
		/// <param name="cookieSize">An out put paramter for cookie size</param>
		/// <returns>false in case of failure</returns>
		public static bool QueryCookieCapability(IcaClientStack stack, out uint cookieSize)
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			bool status = false;
			cookieSize = 0;
			// Copying a zeroed structure makes the output buffer exactly the size of
			// ICA_COOKIE_CAPABILITY, so the kernel can fill it.
			ICA_COOKIE_CAPABILITY cookieCapability = new ICA_COOKIE_CAPABILITY();
			using (UnmanagedBuffer outBuf = UnmanagedBuffer.AllocCopy<ICA_COOKIE_CAPABILITY>(cookieCapability, MethodInfo.GetCurrentMethod()))
			{
				status = stack.DeviceIoControl(Ioctl.IOCTL.ICA_QUERY_COOKIE_CAPABILITY, null, outBuf);
				if (status)
				{
					outBuf.ToStructure<ICA_COOKIE_CAPABILITY>(0, ref cookieCapability);
					// Version 0 means the kernel does not support cookies; the jump skips the size
					// assignment, so cookieSize stays 0 and the method returns false.
					if (cookieCapability.Version == 0)
					{
						status = false;
						t.Log(FunctionTraceLevel.Info, "Cookies are not supported. Version {0}, MaxCookieSize {1}",
							cookieCapability.Version, cookieCapability.MaxCookieSize);
						goto exitFunction;
					}
					cookieSize = cookieCapability.MaxCookieSize;
					t.Log(FunctionTraceLevel.Info, "Cookies are supported. Version {0}, MaxCookieSize {1}",
					cookieCapability.Version, cookieSize);
				}
			}
			// Both the unsupported path and the normal path end at this label, so the trace always
			// exits once.
			exitFunction: t.Exit("{0}, return {1}", MethodInfo.GetCurrentMethod(), status.ToString());
			return status;
		}

		/// <summary>
		/// GetCookie sends a query to the kernel for a cookie.
		/// </summary>
		/// <param name="stack">An instance of IcaClientStack class</param>
		/// <param name="cookie">An out ACRCOOKIE structure</param>
		/// <returns>falase in case of failure</returns>
		public static bool GetCookie(IcaClientStack stack, out ACRCOOKIE cookie)
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			uint OutLength = 0;
			// The default cookie is assigned before any IOCTL, so every failure path hands the
			// caller the same value that marks no cookie.
			cookie = new ACRCOOKIE();
			bool status = QueryCookieCapability(stack, out OutLength);
			if (status)
			{
				// The output buffer is sized to the MaxCookieSize that the capability query
				// reported.
				using (UnmanagedBuffer buf = new UnmanagedBuffer(OutLength, MethodInfo.GetCurrentMethod()))
				{
					status = stack.DeviceIoControl(Ioctl.IOCTL.ICA_QUERY_COOKIE, null, buf);
					if (status)
					{
						// A zero-length buffer is treated as no cookie, which turns the result
						// false even though the IOCTL succeeded.
						if (buf.Length > 0)
						{
							buf.ToStructure<ACRCOOKIE>(0, ref cookie);
						}
						else
						{
							t.Log(FunctionTraceLevel.Info, "No cookie available");
							status = false;
						}
					}
				}
			}
			t.Exit("Result: {0}", status);
			return status;
		}

		///<summary>
		/// Returns whether or not this connection should have a transient
		/// session created for it, for the case where the client endpoint
		/// disconnects or fails.
		///</summary>
		/// <param name="brokenReason">The reason that the connection was broken.</param>
		/// <returns>Whether or not an ICACLIENT transient listening session
		/// should be created for the connection if it is broken</returns>
		public bool CheckForTransientListening(BROKENCLASS brokenReason)
		{
			FunctionTrace t = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			bool transientListen = false;
			bool sessReliab = SessionReliabilityEnabled;
			bool acrEnabled = Enabled;

			t.Log(FunctionTraceLevel.Trace, @"AcrEnabled: {0} SrEnabled: {1} BrokenReason: {2}", acrEnabled, sessReliab, brokenReason);

			// The result depends only on the ACR policy and the reason. For example, with ACR
			// enabled, an Unexpected reason gives true and every other reason gives false; with
			// ACR disabled the result is always false.
			if (acrEnabled == true && (brokenReason == BROKENCLASS.Unexpected))
			{
				transientListen = true;
			}

			t.Exit("Result: {0}", transientListen);
			return transientListen;
		}
	}

	/// <summary>
	/// The EventArgs structure for the BrokenCnxnHandler
	/// event, mainly un-nests the reason in there.
	/// </summary>
	class BrokenCnxnArgs : EventArgs
	{
		///<summary>
		/// The reason for the dropped connection, i.e. timeout, user-disconnect, etc.
		///</summary>
		private BROKENCLASS _reason;
		
		///<summary>
		/// Constructor takes the BROKENCLASS reason
		///</summary>
		public BrokenCnxnArgs(BROKENCLASS reason)
		{
			_reason = reason;
		}
		
		///<summary>
		/// Returns the BROKENCLASS reason
		///</summary>
		public BROKENCLASS Reason
		{
			get	{return _reason;}
		}
	}



    /// <summary>
    /// Static helpers that read registry overrides and group policy to build the VDA authentication
    /// info string.
    /// </summary>
    public class VdaAuthInfoClass
    {

        /// <summary>
        /// VdaCert is left unchanged when the key or the value is missing. A value that is not a
        /// string becomes null through the as cast. Exceptions are traced and then rethrown.
        /// </summary>
        public static void GetVdaCert(ref string VdaCert)
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            try
            {
                using (Microsoft.Win32.RegistryKey vda_cert_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\HDX-Direct"))
                {                    
                    if (vda_cert_key != null)
                    {
                        object vda_cert = vda_cert_key.GetValue("CaBase64Cert");

                        if (vda_cert != null)
                        {
                            VdaCert = vda_cert as String;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                t.Except(ex);
                throw;
            }
            finally
            {
                t.Exit();
            }
            return;
        }

        public static bool isHdxDirectEnabled()
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd\\HDXDirect"))
            {                    
                if (key != null)
                {
                    object val = key.GetValue("ForceHdxDirect");

                    // Only a DWORD value counts as an override; any other kind is logged as a
                    // failed query and falls back to policy.
                    if (val != null && key.GetValueKind("ForceHdxDirect") == Microsoft.Win32.RegistryValueKind.DWord)
                    {
                        int oldStatus = (int)val;
                        t.Log(FunctionTraceLevel.Trace, "ForceHDXDirect is set to {0}", oldStatus);
                        // Only a positive value forces the feature on; 0 or a negative value falls
                        // through to the group policy setting.
                        if (oldStatus > 0)
                        {
                            return true;                            
                        }
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty to get ForeceHDXDirect value");
                    }             
                }
                else
                {
                    t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty location System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd\\HDXDirect");
                }

                return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().HDXDirect;
            }          
        }
                
        /// <summary>
        /// Unlike the two bool checks, any DWORD override is returned as it stands, so an override
        /// of 0 returns 0 without consulting policy.
        /// </summary>
        public static int isSecureHdxEnabled()
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd\\SecureHDX"))
            {                    
                if (key != null)
                {
                    object val = key.GetValue("ForceSecureHdx");

                    if (val != null && key.GetValueKind("ForceSecureHdx") == Microsoft.Win32.RegistryValueKind.DWord)
                    {
                        int oldStatus = (int)val;
                        t.Log(FunctionTraceLevel.Trace, "ForceSecureHdx is set to {0}", oldStatus);                    
                        return oldStatus;
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty to get ForceSecureHdx value");
                    }               
                }
                else
                {
                    t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty location System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd\\SecureHDX");
                }

                // The policy value is cast to int so that it matches the raw override returned
                // above.
                return (int)new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().SecureHDX;
            }            
        }

        public static bool isRcgEnabled()
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\Rcg"))
            {                    
                if (key != null)
                {
                    object val = key.GetValue("ForceEnableRcg");

                    // Same override rule as isHdxDirectEnabled: only a positive DWORD forces true;
                    // anything else falls back to the RemoteCredentialGuard policy.
                    if (val != null && key.GetValueKind("ForceEnableRcg") == Microsoft.Win32.RegistryValueKind.DWord)
                    {
                        int oldStatus = (int)val;
                        t.Log(FunctionTraceLevel.Trace, "ForceEnableRcg is set to {0}", oldStatus);
                        if (oldStatus > 0)
                        {
                            return true;                            
                        }
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty to get ForceEnableRcg value");
                    }             
                }
                else
                {
                    t.Log(FunctionTraceLevel.Trace, "Failed to query regisrty location Software\\Obrotro\\Rcg");
                }

                return new Obrotro.GroupPolicy.GpfxObjects.IcaMiscellaneaAccessors().RemoteCredentialGuard;
            }          
        }

        /// <summary>
        /// Builds the inner members of the feature object without braces. For example, HDX direct
        /// on, secure HDX 2 and RCG off give "HdxDirect":1,"SecureIca20":2,"Rcg":0.
        /// </summary>
        public static void GetFeatureInfo(ref string FeatureInfo)
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            string hdxDirectStr = "\"HdxDirect\":";
            string secureIcaStr = "\"SecureIca20\":";
            string rcgStr = "\"Rcg\":";

            string hdxDirectVal = "0";
            string secureIcaVal = "0";
            string rcgVal = "0";

            if (isHdxDirectEnabled())
            {
                hdxDirectVal = "1";
            }
            hdxDirectStr += hdxDirectVal + ",";
            t.Log(FunctionTraceLevel.Trace, "hdxDirectStr: {0}", hdxDirectStr);

            // The integer is written as it stands, so this member is not limited to 0 or 1.
            secureIcaVal = isSecureHdxEnabled().ToString();
            secureIcaStr += secureIcaVal + ",";
            t.Log(FunctionTraceLevel.Trace, "secureIcaStr: {0}", secureIcaStr);

            if (isRcgEnabled())
            {
                rcgVal = "1";
            }
            rcgStr += rcgVal;
            t.Log(FunctionTraceLevel.Trace, "rcgStr: {0}", rcgStr);

            FeatureInfo = hdxDirectStr + secureIcaStr + rcgStr;

            return;
        }

        /// <summary>
        /// Wraps the certificate and features into one object. For example, with no certificate and
        /// all features off the result is
        /// {"VdaCaCert":"","Features":{"HdxDirect":0,"SecureIca20":0,"Rcg":0}}.
        /// </summary>
        public static void GetVdaAuthInfo(ref string VdaAuthInfo)
        {
            FunctionTrace t = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            string vdaCaCertStr = "";
            string featureStr = "";

            string vdaCaleadStr = "{\"VdaCaCert\":\"";
            string featureleadStr = "\"Features\":{";
            string vdaFeaturetailStr = "}}";

            // vdaCaCertStr starts empty and stays empty when the registry holds no certificate. If
            // GetVdaCert sets it to null, string concatenation treats null as empty, so the output
            // is the same.
            GetVdaCert(ref vdaCaCertStr);
            GetFeatureInfo(ref featureStr);

            VdaAuthInfo = vdaCaleadStr + vdaCaCertStr + "\"," + featureleadStr + featureStr + vdaFeaturetailStr;

            return;
        }
    }
}
