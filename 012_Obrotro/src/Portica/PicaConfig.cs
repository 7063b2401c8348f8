/*
 * Wraps the configuration manager singleton so that lookups report failure by throwing instead of
 * returning a status. Each getter gives its output a default, asks the manager for the value, then
 * passes the returned status, the name and the value type it expected to ThrowIfFailed. A missing
 * value throws with the invalid-argument HRESULT. A type mismatch throws a message naming the
 * expected type and, if it can be read, the actual type. Other failures are traced, written to the
 * event log and thrown with the general failure HRESULT.
 */
using System;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Base;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    // Wrapper class providing safe access to clientdrive's config manager singleton.
    // This is done to make client drive robust in the event that the configuration 
    // manager fails to initialize properly.
	class PicaConfig
	{
		/// <summary>
		/// Taken once in the constructor from the singleton; every getter goes through it.
		/// </summary>
		ConfigurationManager _configMgr;

        public PicaConfig()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            _configMgr = Singleton<ConfigurationManager>.Instance;
            ft.Exit();
        }

        ~PicaConfig()
        {
            _configMgr = null;
        }

		/// <summary>
		/// PVT_ERROR is passed as the expected type here, in GetValueType and in GetChildNames;
		/// ThrowIfFailed uses the expected type only in its IncorrectType message.
		/// </summary>
		public void GetValueSize(string name, out uint size)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				// The default keeps the out parameter at 0 if the manager leaves it untouched;
				// when ThrowIfFailed throws, the caller never sees the value.
				size = 0;
				Status status = _configMgr.GetValueSize(name, ref size);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
			}
			finally
			{
                ft.Exit();
			}
		}

		public void GetValueType(string name, out uint type)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				type = 0;
				Status status = _configMgr.GetValueType(name, ref type);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
			}
			finally
			{
                ft.Exit();
			}
		}

		public void GetBoolValue(string name, out bool value)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				value = false;
				Status status = _configMgr.GetBoolValue(name, ref value);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BOOLEAN);
			}
			finally
			{
                ft.Exit();
            }
		}

		public void GetNumberValue(string name, out uint value)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				value = 0;
				Status status = _configMgr.GetNumberValue(name, ref value);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_NUMBER);
			}
			finally
			{
                ft.Exit();
			}
		}

		public void GetStringValue(string name, out string value)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				value = "";
				Status status = _configMgr.GetStringValue(name, ref value);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_STRING);
			}
			finally
			{
                ft.Exit();
			}
		}

		public void GetMultiStringValue(string name, out string value)
		{
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
			try
			{
				value = "";
				Status status = _configMgr.GetMultiStringValue(name, ref value);
				ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_MULTISTRING);
			}
			finally
			{
                ft.Exit();
			}
		}

        /// <summary>
        /// Takes ref rather than out, so the caller's array goes to the manager as is and no
        /// default is assigned here.
        /// </summary>
        public void GetBinaryValue(string name, ref byte[] value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
            try
            {
                Status status = _configMgr.GetBinaryValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BINARY);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetPolicyState(string name, out uint state)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
            try
            {
                state = 0;
                PolicyState policyState = PolicyState.notconfigured;
                Status status = _configMgr.GetPolicyState(name, ref policyState);
                // Converted before the status check; with notconfigured as the starting value, a
                // Success status that leaves policyState unchanged yields that member's numeric
                // value.
                state = (UInt32)policyState;
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_POLICY);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetDynamicNumber64Value(string name, out UInt64 value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
            try
            {
                value = 0;
                // Unlike the other getters, the manager fills this value through an out parameter.
                Status status = _configMgr.GetDynamicNumber64Value(name, out value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_UINT64);
            }
            finally
            {
                ft.Exit();
            }
        }

        public void GetChildNames(string name, out string childNames)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Name:{0}", name);
            try
            {
                childNames = "";
                Status status = _configMgr.GetChildNames(name, ref childNames);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Returns normally only when status is Success; every other status ends in a COMException.
        /// </summary>
        private void ThrowIfFailed(Status status, string name, Obrotro.Portica.Configuration.ValueType expectedType)
		{
			switch (status)
			{
				case Status.Success:
				// ValueNotFound skips the trace and event log entry but still throws below, so a
				// missing value is not recorded as an error.
				case Status.ValueNotFound:
					break;
				default:
                    Trace.WriteLine(String.Format("Obrotro.Portica.PicaConfig.ThrowIfFailed error accessing:{0} status:{1}", name, status), "Error");
                    EventLog.ObrotroProvider.EventWriteErrorConfigRequestFailed(name, status.ToString());
					break;
			}

			if (status == Status.ValueNotFound)
			{
				// 0x80070057 is the E_INVALIDARG HRESULT, which lets callers tell a missing
				// element apart from the E_FAIL cases.
				throw new COMException(String.Format("Could not find the element: {0}", name), unchecked((int)0x80070057));
			}
			else if (status == Status.IncorrectType)
            {
                uint actualType = uint.MaxValue;
                // A second lookup reports the stored type; actualType starts at uint.MaxValue and
                // is used only if this lookup succeeds.
                if (_configMgr.GetValueType(name, ref actualType) == Status.Success)
                {
                    throw new COMException(String.Format("Unexpected type {0} for requested element: {1}. Actual type is: {2}", expectedType, name, (Obrotro.Portica.Configuration.ValueType)actualType), unchecked((int)0x80004005));
                }
                {
                    throw new COMException(String.Format("Unexpected type {0} for requested element: {1}. Actual type could not be determined.", expectedType, name), unchecked((int)0x80004005));
                }
			}
			else if (status != Status.Success)
			{
				// Any remaining status, already traced and logged above, ends with E_FAIL
				// (0x80004005).
				throw new COMException(String.Format("Error retrieving value for: {0}", name), unchecked((int)0x80004005));
			}
		}
	}
}
