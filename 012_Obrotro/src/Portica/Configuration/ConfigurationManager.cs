using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Text;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Xml;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;

namespace Obrotro.Portica.Configuration
{
   internal class ConfigurationManager
   {
      #region Constants
      // Default xml file containing the Ica Configuration
      private const string DefaultConfigFileName = "PorticaConfig.xml";
      private readonly string _defaultConfigPath;
      /// <summary>
      /// A value of -1 means the level was not read from an on-disk override. These fields are set
      /// only when Initialize runs and the override supplies a value that parses.
      /// </summary>
      private int _traceLevel = -1;
      private int _cdfLevel = -1;
      private int _logFileLevel = -1;
      private string _logFilePath;

      // The namespace of the Pica Configuration file
      public const string PorticaNamespace = "Portica.xsd";
      public const string PorticaPrefix = "pica";
      private const string ExtensionTypeName = "ExtensionType";
      private const string DefaultXmlResourceName = "Obrotro.Portica.Xml.PorticaConfig.xml";
      private const string SchemaResourceName = "Obrotro.Portica.Xml.Portica.xsd";
      public const string PorticaRoot = "Config";

      private static class LockTimeouts
      {
         /// <summary>
         /// The lock timeouts are in milliseconds. A timeout raises ApplicationException, which
         /// callers map to LockTimeout or Status.Error.
         /// </summary>
         public const int Read = 2000;
         public const int Write = 2000;
      }

      #endregion

      #region Constructors

      public ConfigurationManager()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

         _rwLock = new ReaderWriterLock();
         _sequence = 0;
         // These settings parse without validation. They are used where schema checking either
         // comes later or is not wanted.
         _basicXrs = new XmlReaderSettings();
         _basicXrs.IgnoreComments = true;
         _basicXrs.IgnoreWhitespace = true;
         _basicXrs.CloseInput = true;
         _basicXrs.ConformanceLevel = ConformanceLevel.Document;
         _basicXrs.ValidationType = ValidationType.None;

         string configPath = null;
         Microsoft.Win32.RegistryKey porticaKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Portica");
         if (porticaKey != null)
         {
            string path = (String)porticaKey.GetValue("PorticaConfigPath");
            // An empty registry value is treated the same as a missing one, and the directory
            // beside the module is used instead.
            if (path != null && path.Length > 0)
            {
               configPath = path;
            }
         }

         if (configPath == null)
         {
            Assembly assembly = Assembly.GetAssembly(typeof(ConfigurationManager));
            // This is the directory of the manifest module with "Xml\" appended. For example, a
            // module at C:\App\bin\Portica.dll gives C:\App\bin\Xml\. The cut is made at the first
            // occurrence of the module name in the full path.
            configPath = assembly.ManifestModule.FullyQualifiedName.Substring(0, assembly.ManifestModule.FullyQualifiedName.IndexOf(assembly.ManifestModule.Name)) + "Xml\\";
         }

         // The override file is looked for at this path. Its absence is normal and only means no
         // on-disk override is applied.
         _defaultConfigPath = configPath + DefaultConfigFileName;
         ft.Exit();
      }

      #endregion

      #region Properties
      public int OnDiskTraceLevel
      {
         get { return _traceLevel; }
      }

      public int OnDiskCdfLevel
      {
         get { return _cdfLevel; }
      }

      public int OnDiskLogFileLevel
      {
         get { return _logFileLevel; }
      }

      public string OnDiskLogFilePath
      {
         get { return _logFilePath; }
      }
      #endregion

      #region Public Methods
      /// <summary>The function is used by PorticaConfig.exe and PorticaSvc at startup to initialize the schema.</summary>
      /// <returns>Bool: if the configuration manager initialized</returns>
      public bool Initialize()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         bool ret = false;

         try
         {
            // The schema settings must exist before RestoreDefaultIcaConfig runs, because
            // LoadXmlStream and ValidateConfig read through _xrs.
            _xrs = new XmlReaderSettings();
            _xrs.Schemas.Add(PorticaNamespace, XmlReader.Create(GetSchema()));
            _xrs.ValidationType = ValidationType.Schema;
            _xrs.IgnoreWhitespace = true;
            _xrs.CloseInput = true;

            // The Initialize flag makes the restore also capture the trace and log settings from
            // the on-disk override.
            RestoreDefaultIcaConfig(true);
            ret = true;
         }
         catch (ConfigurationException cex)
         {
            ft.Except(cex);
         }
         catch (XmlSchemaException schemaEx)
         {
            ft.Except(schemaEx);
            WriteEventDefaultCfgError(schemaEx.Message);
         }
         catch (ArgumentNullException argNullEx)
         {
            ft.Except(argNullEx);
            WriteEventDefaultCfgError(argNullEx.Message);
         }
         ft.Exit();
         return ret;
      }

      private static Stream GetStreamFromResource(string resourceName)
      {
          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

          Stream xmlStream = null;
          try
          {
              xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
          }
          catch (ArgumentNullException argNullEx)
          {
              ft.Except(argNullEx);
          }
          catch (ArgumentException argEx)
          {
              ft.Except(argEx);
          }
          catch (FileLoadException fileLoadEx)
          {
              ft.Except(fileLoadEx);
          }
          catch (FileNotFoundException fileNotFoundEx)
          {
              ft.Except(fileNotFoundEx);
          }
          catch (BadImageFormatException badImageEx)
          {
              ft.Except(badImageEx);
          }
          ft.Exit("Stream set={0}", xmlStream != null);
          return xmlStream;
      }

      /// <summary>Returns an xml stream to the default config embedded in the resources
      /// Caller is responsible for closing the stream</summary>
      /// <returns>Stream: the default ICA configuration</returns>
      private Stream GetDefaultConfig()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

         Stream xmlStream = GetStreamFromResource(DefaultXmlResourceName);
         
         ft.Exit();

         return xmlStream;
      }

      /// <summary>Returns an xml stream to the ICA configuration schema embedded in the resources
      /// Caller is responsible for closing the stream</summary>
      /// <returns>Stream: the PICA configuration schema xsd</returns>
      private Stream GetSchema()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

         Stream xmlStream = GetStreamFromResource(SchemaResourceName);

         ft.Exit();

         return xmlStream;
      }

      /// <summary>Returns the PICA configuration schema as a string 
      /// Used by ObrotroWMIProvider to populate the schema CIM object.</summary>
      /// <returns>string: the PICA schema xsd as a string</returns>
      public string GetConfigSchema()
      {
         return GetXmlStreamAsString(GetSchema());
      }

      /// <summary>Returns the overriden or default configuration as a string
      /// Used by ObrotroWMIProvider to populate the default instance</summary>
      /// <returns>XMLDocument: xml document containing the default ICA configuration values</returns>
      public string GetDefaultConfiguration()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Load the in built default config
         XmlDocument xmlDoc = ConvertStreamToDoc(GetDefaultConfig());
         ConfigurationDocument updateDoc = new ConfigurationDocument();
         updateDoc.LoadDocument(xmlDoc);

         string ret;

         // See if any at-disk override to the default config is available
         if (GetOnDiskDefaultOverride(ref updateDoc))
         {
            // Create and validate the merged doc
            ret = updateDoc.CreateXml(PorticaRoot, PorticaNamespace);
            try
            {
               ValidateConfig(ret);
            }
            catch (ConfigurationException e)
            {
               // Somehow the config got mangled and we cannot repair it.  Try without the override.
               ft.Log("The merged internal and on-disk config was invalid: {0}, {1}", e.Reason, e.Message);
               // This falls back to the built-in default alone. If that also fails validation, the
               // exception propagates to the caller.
               ret = xmlDoc.OuterXml;
               ValidateConfig(ret);
            }
         }
         else
         {
            ft.Log("No on-disk override to the default config is available.");
            // Already loaded the in built default config
            ret = updateDoc.CreateXml(PorticaRoot, PorticaNamespace);
            ValidateConfig(ret);
         }

         ft.Exit();
         return ret;
      }
      /// <summary>Returns the current configuration as a string
      /// Used by ObrotroWMIProvider to populate the current instance properties</summary>
      /// <returns>XmlDocument: xml document containing the current ICA configuration values</returns>
      public string GetCurrentConfiguration()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
         
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);
            // OuterXml is computed before the finally block releases the lock, so the string
            // reflects one consistent document.
            return _xml.OuterXml;
         }
         catch (ApplicationException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_ReadLockTimeout);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit();
         }
      }
      /// <summary>Helper function which returns a string representation of an XmlDocument.</summary>
      /// <param name="xmlStream">Stream: containing xml</param>
      /// <returns>String: the xml in the xmlStream as a string</returns>
      private string GetXmlStreamAsString(Stream xmlStream)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         string xmlString;
         try
         {
            // The basic settings drop comments and whitespace, so the returned string is a
            // normalised copy and not the stream's exact bytes.
            using (XmlReader xr = XmlReader.Create(xmlStream, _basicXrs))
            {
               XmlDocument doc = new XmlDocument();
               doc.Load(xr);
               xmlString = doc.OuterXml;
            }
         }
         catch (ArgumentNullException argNullEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, argNullEx.Message);
         }
         catch (XmlException xmlEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, xmlEx.Message);
         }
         finally
         {
            ft.Exit();
         }
         return xmlString;
      }

      /// <summary>This method is used by the ObrotroWMIProvider to implement the 
      /// RestoreDefaults method.</summary>
      public void RestoreDefaultIcaConfig()
      {
         RestoreDefaultIcaConfig(false);
      }

      private void RestoreDefaultIcaConfig(bool calledByInitialize)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // initialize object with internal default
         try
         {
            // The built-in default must be installed first, because Update starts by copying _xml.
            // A failure here is reported and rethrown, so there is no configuration to fall back
            // to.
            LoadXmlStream(GetDefaultConfig());   // have to initialize object first
         }
         catch (ConfigurationException configEx)
         {
            WriteEventDefaultCfgError(configEx.Message);
            throw;
         }

         ConfigurationDocument updateDoc = new ConfigurationDocument();
         // Get an at-disk override if available
         if (GetOnDiskDefaultOverride(ref updateDoc))
         {
            // merge default document with at-disk default override
            try
            {
               // A bad override is logged and dropped. The built-in default installed above stays
               // in effect.
               Update(updateDoc);
            }
            catch (ConfigurationException cex)
            {
               ft.Log("The on-disk config was invalid and has been ignored: {0}, {1}", cex.Reason, cex.Message);
            }

            // The trace and log settings are read from the override document itself, not from the
            // merged configuration. Keys missing from the override leave the fields unchanged.
            if (calledByInitialize)
            {
               // Save the function trace values for use during session creation
               string skey = "/Portica/FunctionTrace/LogLevel";
               string value = updateDoc.GetValue(skey);
               if (!string.IsNullOrEmpty(value))
               {
                  try
                  {
                     // A value that is not a valid Int32 is ignored and the level keeps its
                     // previous value.
                     _traceLevel = Int32.Parse(value);
                  }
                  catch (Exception)
                  { }
               }

               skey = "/Portica/CdfTrace/LogLevel";
               value = updateDoc.GetValue(skey);
               if (!string.IsNullOrEmpty(value))
               {
                  try
                  {
                     _cdfLevel = Int32.Parse(value);
                  }
                  catch (Exception)
                  { }
               }

               skey = "/Portica/LogFile/LogLevel";
               value = updateDoc.GetValue(skey);
               if (!string.IsNullOrEmpty(value))
               {
                  try
                  {
                     _logFileLevel = Int32.Parse(value);
                  }
                  catch (Exception)
                  { }
               }

               skey = "/Portica/LogFile/LogPath";
               value = updateDoc.GetValue(skey);
               if (!string.IsNullOrEmpty(value))
               {
                  _logFilePath = value;
               }
            }
         }
         ft.Exit();
      }

      /// <summary>This method is used by the PicaManager to update the configuration
      /// Used by the ObrotroWMIProvider to update the configuation from the CSP
      /// or partial update from a string.</summary>
      /// <param name="updateXml">string: xml used to merge with current config</param>
      public void Update(string updateXml)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "UpdateXml:{0}", updateXml);

         // A null or empty update is rejected before parsing, and it is also written to the event
         // log.
         if (string.IsNullOrEmpty(updateXml))
         {
            WriteEventInvalidConfig(Resources.ConfigMgr_NullOrEmptyUpdate);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, Resources.ConfigMgr_NullOrEmptyUpdate);
         }

         XmlDocument updateDoc = new XmlDocument();

         try
         {
            // The update is parsed without a schema because it may be a partial document. Schema
            // validation happens only after it is merged with the current configuration.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.None;
            settings.IgnoreWhitespace = true;
            settings.CloseInput = true;

            XmlReader xr = XmlReader.Create(new StringReader(updateXml), settings);
            updateDoc.Load(xr);
            xr.Close();
         }
         catch (XmlException xmlEx)
         {
            WriteEventInvalidConfig(xmlEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, xmlEx.Message);
         }
         catch (NullReferenceException refEx)
         {
            WriteEventInvalidConfig(refEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, refEx.Message));
         }
         catch (ArgumentException argEx)
         {
            WriteEventInvalidConfig(argEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, argEx.Message));
         }

         ConfigurationDocument updateConfigDoc = new ConfigurationDocument();
         updateConfigDoc.LoadDocument(updateDoc);
         Update(updateConfigDoc);

         ft.Exit();
      }

      /// <summary>This method is used by the ObrotroWMIProvider to update the configuation from the CSP</summary>
      /// <param name="update">ConfigurationDocument: configuration used to merge with current config</param>

      public void Update(ConfigurationDocument update)
      {          
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         ConfigurationDocument xdocMerged = new ConfigurationDocument();
         int sequence = 0;
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);
            // The sequence number is taken under the same read lock as the snapshot of _xml.
            // SetConfig can then tell whether anyone else started an update after this snapshot
            // was taken.
            sequence = Interlocked.Increment(ref _sequence);
            xdocMerged.LoadDocument(_xml);
         }
         catch (ApplicationException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_ReadLockTimeout);
         }
         finally
         {
            _rwLock.ReleaseLock();
         }

         // Merging and validating happen outside the lock, so readers are not blocked while the
         // document is rebuilt. The sequence check in SetConfig rejects the result if another
         // update started in the meantime.
         xdocMerged.Merge(update);

         string updateXml = xdocMerged.CreateXml(PorticaRoot, PorticaNamespace);

         try
         {
            // The merged document is validated against the embedded schema while it loads. A
            // failure surfaces as one of the schema exceptions below, and SetConfig is never
            // reached.
            SkipTypeValidatingReader validator = new SkipTypeValidatingReader(new StringReader(updateXml), ExtensionTypeName, PorticaNamespace, XmlReader.Create(GetSchema()));
            XmlDocument updateDocument = new XmlDocument();
            updateDocument.Load(validator);
            SetConfig(sequence, updateDocument);
         }
         catch (ConfigurationException configEx)
         {
            WriteEventInvalidConfig(configEx.Message);
            throw;
         }
         catch (SecurityException secEx)
         {
            WriteEventInvalidConfig(secEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, secEx.Message);
         }
         catch (XmlSchemaValidationException schemaValidationEx)
         {
            WriteEventInvalidConfig(schemaValidationEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, schemaValidationEx.Message);
         }
         catch (XmlSchemaException)
         {
            WriteEventInvalidConfig(Resources.ConfigMgr_SchemaIsCorrupt);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
         }
         catch (ArgumentNullException argNullEx)
         {
            WriteEventInvalidConfig(argNullEx.Message);
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, argNullEx.Message));
         }
         finally
         {
            ft.Exit();
         }
      }
      /// <summary>Gets the value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the value regardless of type</summary>
      /// <param name="name">string: the xpath to the element</param>
      /// <param name="value">object: the value of the element</param>
      /// <param name="callerValueType">ValueType: the type of the value</param>
      /// <returns>Status: 
      /// Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere
      /// </returns>
      public Status GetValue(string name, out object value, out ValueType callerValueType)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         Status ret = Status.Error;
         // These defaults are what the caller sees for ValueNotFound or a lock failure.
         callerValueType = ValueType.PVT_STRING;
         value = "";
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               ret = Status.ValueNotFound;
            }
            else
            {
               ret = Status.Success;
               callerValueType = GetNodeType(xpath);
               ft.Log("CallerValueType = {0}", callerValueType.ToString());
               switch (callerValueType)
               {
                  // Binary values are read in as strings since all our binary values can be represented as a string.
                  case ValueType.PVT_BINARY:
                     string valBinary = "";
                     GetNodeValue<string>(xpath, ref valBinary);
                     value = valBinary;
                     ft.Log("binary value returned {0}", value);
                     break;
                  
                  case ValueType.PVT_BOOLEAN:
                     bool valBool = false;
                     GetNodeValue<bool>(xpath, ref valBool);
                     value = valBool.ToString();
                     break;
                  
                  case ValueType.PVT_MULTISTRING:                        
                     XPathNodeIterator iter = xpath.SelectChildren("value", PorticaNamespace);
                     // The array is sized from the iterator's count before it is walked, so each
                     // value child fills exactly one slot.
                     string[] values = new string[iter.Count];
                     uint i = 0;
                     foreach (XPathNavigator xpn in iter)
                     {
                        values[i++] = xpn.Value;
                     }                        
                     value = values;
                     break;
                  
                  case ValueType.PVT_NUMBER:
                     uint valNum = 0;
                     // If the conversion fails, ret stays Success and value stays "".
                     if (!GetNodeValue<uint>(xpath, ref valNum))
                     {
                        break;
                     }
                     value = valNum.ToString();
                     break;
                  
                  case ValueType.PVT_POLICY:
                     // Enum.Parse here is case-sensitive. Lowering first means only PolicyState
                     // member names written in lower case can match, whatever the case in the XML.
                     string policyString = xpath.Value.ToLower();
                     try
                     {
                        PolicyState state = (PolicyState)Enum.Parse(typeof(PolicyState), policyString);
                        value = state.ToString();
                     }
                     catch (ArgumentException argEx)
                     {
                        ft.Except(argEx);
                        ret = Status.InvalidState;
                     }
                     break;
                  case ValueType.PVT_STRING:
                     value = xpath.Value;
                     break;

                  case ValueType.PVT_ERROR:
                     ret = Status.IncorrectType;
                     break;
                  
                  default:
                     ret = Status.IncorrectType;
                     break;
               }             
            }                  
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            // On the multistring path, value holds a string[] only if the switch reached that
            // case. The join shows "\0" literally between the items in the trace.
            if (callerValueType == ValueType.PVT_MULTISTRING)
            ft.Exit("Name:{0} Multistring value (separated by '\\0'):{1}", name, string.Join("\\0", ((string[]) value))); 
            else   
            ft.Exit("Name:{0} value:{1}", name, value); 
         }

         return ret;
      }

      public Status GetValueType(string name, ref uint type)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            ValueType nodeType = GetNodeType(xpath);
            // Unrecognised node types are reported as InvalidType, and the type argument is left
            // unchanged.
            if (nodeType == ValueType.PVT_ERROR)
            {
               return Status.InvalidType;
            }
            type = (uint)nodeType;
            return Status.Success;
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {      
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} Type:{1}", name, type);
         }
         return Status.Error;
      }

      public Status GetValueSize(string name, ref uint size)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            ValueType nodeType = GetNodeType(xpath);
            switch (nodeType)
            {
               case ValueType.PVT_BOOLEAN:
               case ValueType.PVT_NUMBER:
               case ValueType.PVT_POLICY:
                  // These types are reported as a 4-byte value.
                  size = 4;
                  break;

               case ValueType.PVT_STRING:
                  // The size is in UTF-16 bytes including a terminating null. For example, "abc"
                  // gives (3 + 1) * 2 = 8.
                  size = (uint)((xpath.Value.Length + 1) * 2);
                  break;

               case ValueType.PVT_MULTISTRING:
                  size = 0;
                  foreach (XPathNavigator xpn in xpath.SelectChildren("value", PorticaNamespace))
                  {
                     // Each value counts its characters plus one separator null.
                     size += (uint)(xpn.Value.Length + 1);
                  }

                  // bytes for wide chars and a double null terminator  
                  size = (size + 1) * 2;
                  break;

               case ValueType.PVT_BINARY:
                  {
                     // On a validated base64Binary node, TypedValue holds the decoded bytes, so
                     // this length is the byte count rather than the text length.
                     byte[] binaryValue = (byte[]) xpath.TypedValue;
                     size = (uint)binaryValue.Length;
                     break;
                  }

               default:
                  return Status.InvalidType;
            }            
            return Status.Success;
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {      
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} size:{1}", name, size);
         }
         return Status.Error;
      }

      /// <summary>Gets the bool value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the bool value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">bool: out param to hold the value of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetBoolValue(string name, ref bool value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            // The type is checked before conversion, so a node that is not boolean gives
            // IncorrectType, not InvalidValue.
            if (GetNodeType(xpath) != ValueType.PVT_BOOLEAN)
            {               
               return Status.IncorrectType;
            }

            if (!GetNodeValue<bool>(xpath, ref value))
            {
               return Status.InvalidValue;
            }

            return Status.Success;            
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {      
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} Value{1}", name, value);
         }
         return Status.Error;
      }


      /// <summary>Gets the uint value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the uint value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">uint: out param to hold the value of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetNumberValue(string name, ref uint value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            if (GetNodeType(xpath) == ValueType.PVT_NUMBER)
            {
               uint temp = 0;
               if (GetNodeValue<uint>(xpath, ref temp))
               {
                  value = temp;
                  return Status.Success;
               }

               return Status.InvalidValue;
            }
            else
            {
               return Status.IncorrectType;
            }
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} value:{1}", name, value);
         }
         return Status.Error;
      } 

      /// <summary>Gets the string value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the string value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">string: out param to hold the value of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetStringValue(string name, ref string value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);
 
            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            if (GetNodeType(xpath) == ValueType.PVT_STRING)
            {
               value = xpath.Value;
               return Status.Success;
            }
            else
            {
               return Status.IncorrectType;
            }
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} value:{1}", name, value);
         }
         return Status.Error;
      }

      /// <summary>Gets the multistring value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the multistring value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">string: out param to hold the null separated values of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetMultiStringValue(string name, ref string value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            if (GetNodeType(xpath) == ValueType.PVT_MULTISTRING)
            {
               StringBuilder sb = new StringBuilder();
               foreach (XPathNavigator node in xpath.SelectChildren("value", PorticaNamespace))
               {
                  // Every value is followed by a null character, including the last one. For
                  // example, "a" and "b" give "a\0b\0", and an element with no value children
                  // gives an empty string.
                  sb.Append(node.Value).Append((char)0);
               }               
               value = sb.ToString();
               
               return Status.Success;
            }
            else
            {
               return Status.IncorrectType;
            }
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} value:{1}", name, value);
         }
         return Status.Error;
      }

      /// <summary>Gets the binary value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the binary value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">byte[]: out param to hold the values of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetBinaryValue(string name, ref byte[] value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            if (GetNodeType(xpath) == ValueType.PVT_BINARY)
            {
               // The cast relies on the schema typing the node as base64Binary, which GetNodeType
               // has just confirmed.
               value = (byte[]) xpath.TypedValue;
               return Status.Success;
            }
            else
            {
               return Status.IncorrectType;
            }
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} value:{1}", name, value);
         }
         return Status.Error;
      }

      /// <summary>Gets the policy value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the policy value</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="state">PolicyState: out param to hold the value of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetPolicyState(string name, ref PolicyState state)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            if (GetNodeType(xpath) == ValueType.PVT_POLICY)
            {
               // This lowers the text in the same way as GetValue, so both paths accept the same
               // spellings. A text that does not parse gives InvalidState.
               string policyString = xpath.Value.ToLower();
               try
               {
                  state = (PolicyState)Enum.Parse(typeof(PolicyState), policyString);
               }
               catch (ArgumentException argEx)
               {
                  ft.Except(argEx);
                  return Status.InvalidState;
               }
               return Status.Success;
            }
            else
            {
               return Status.IncorrectType;
            }
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} state:{1}", name, state);
         }
         return Status.Error;
      }


      /// <summary>Gets a dynamic UINT64 parameter value for our configuration 
      /// Used by the ObrotroWMIProvider to retrieve the parameter value and from ConfigSession.csp to retrieve the 
      /// timeout values for screen savers.</summary>
      /// <param name="name">string: xpath to the element</param>
      /// <param name="value">ulong: out param to hold the value of the element</param>
      /// <returns>Status: Success if the value get was successful
      /// InvalidType if the type conversion failed
      /// ValueNotFound if the value was not found
      /// Error if there was a failure elsewhere</returns>
      public Status GetDynamicNumber64Value(string name, out ulong value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         value = 0;
         try
         {
            // Only this one dynamic name is answered. It comes from the live session under the
            // session container's lock, not from the XML, so the configuration lock is not taken
            // here. Every other name gives ValueNotFound with value 0.
            if (ConfigSession.DynamicTimeSinceLastUserInputMsec == name)           
            {
               ft.Log(FunctionTraceLevel.Verbose, "Query for '{0}'.", name);
               using (LockedItem<IcaSession> sessions = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
               {
                  // The session's result decides success. On failure, value holds whatever the
                  // session call left in it.
                  if (!sessions.Item.GetElapsedInputTimeInMilliSeconds(out value))
                  {
                     ft.Log(FunctionTraceLevel.Normal, "GetElapsedInputTimeInMilliSeconds failed.");
                     return Status.Error;
                  }
                  
                  ft.Log(FunctionTraceLevel.Verbose, "Query for '{0}' success. Value: {1}", name, value);
               }

               return Status.Success;               
            }           
            return Status.ValueNotFound;
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {      
            ft.Exit("Name:{0} value:{1}", name, value);
         }
         return Status.Error;
      }

      /// <summary>Returns the Names of the children
      /// Used by the ObrotroWMIProvider to populate the DefaultInstance object</summary>
      /// <param name="name">string: the xpath to look for children</param>
      /// <param name="childNames">string: an out param for the child names</param>
      public Status GetChildNames(string name, ref string childNames)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XPathNavigator xpath = Find(name);
            if (xpath == null)
            {
               return Status.ValueNotFound;
            }

            StringBuilder sb = new StringBuilder();
            foreach (XPathNavigator childNav in xpath.SelectChildren(XPathNodeType.Element))
            {
               // Each child element name is followed by a null character. An element with no child
               // elements gives an empty string with Success.
               sb.Append(childNav.Name).Append((char)0);
            }
            childNames = sb.ToString();
            return Status.Success;
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit("Name:{0} childNames{1}", name, childNames);
         }
         return Status.Error;
      }
      #endregion

      #region Private Methods
      /// <summary>Helper function to query an xpath and return null on error or not found</summary>
      /// <param name="query">string: the xpath of a node</param>
      /// <returns>XPathNavigator: a reference to the desired node</returns>
      private XPathNavigator Find(string query)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

         XPathNavigator xpath = null;
         try
         {
            const string px = "/" + PorticaPrefix + ":";
            // if there was a leading '/', need to remove it from the query so that it does not result in an empty segment.
            if (query.Length > 0 && query[0] == '/')
            {
               query = query.Substring(1);
            }
            string[] parts = query.Split(new char[] { '/' });
            // This builds a descendant query with every segment qualified by the pica prefix. For
            // example, "/Portica/LogFile" or "Portica/LogFile" becomes
            // "//pica:Portica/pica:LogFile".
            string fullQuery = "/" + px + string.Join(px, parts);
            // Only the first matching node is returned. If the query matches nothing, or any of
            // the caught exceptions occur, xpath stays null and callers report ValueNotFound.
            xpath = _xpath.SelectSingleNode(fullQuery, _manager);  
         }
         catch (XPathException xpEx)
         {
            ft.Except(xpEx);
            ft.Log("query:{0}", query);
         }
         catch (ArgumentException argEx)
         {
            ft.Except(argEx);
            ft.Log("query:{0}", query);
         }
         catch (NullReferenceException nullReferenceEx)
         {
            ft.Except(nullReferenceEx);
            ft.Log("query:{0}", query);
         }
         ft.Exit();
         return xpath;
      }

      /// <summary>This function returns the Pica valuetype</summary>
      /// <param name="xpath">XPathNavigator: the node of interest</param>
      /// <returns>ValueType: type of the node</returns>
      private ValueType GetNodeType(XPathNavigator xpath)
      {
         string typeName = xpath.XmlType.Name;
         if (typeName != null)
         {
            // The named schema types are checked before the type code. This lets multistring and
            // policystate elements be recognised by their type name regardless of the built-in
            // type they derive from.
            switch (typeName.ToLower())
            {            
               case "multistring":
                  return ValueType.PVT_MULTISTRING;
               case "policystate":
                  return ValueType.PVT_POLICY;
            }
         }

         // The type code is only meaningful on a schema-validated document. Any type other than
         // these four, including untyped nodes, maps to PVT_ERROR.
         switch (xpath.XmlType.TypeCode)
         {
            case XmlTypeCode.Boolean:
               return ValueType.PVT_BOOLEAN;

            case XmlTypeCode.UnsignedInt:
               return ValueType.PVT_NUMBER;
            
            case XmlTypeCode.String:
               return ValueType.PVT_STRING;
            
            case XmlTypeCode.Base64Binary:
               return ValueType.PVT_BINARY; 
            
            default:
               return ValueType.PVT_ERROR;
         }                        
      }

      /// <summary>This function returns the value of the navigator
      /// set to false if there was a problem with the conversion</summary>
      /// <param name="xpn">XPathNavigator: the node of interest</param>
      /// <param name="value">T: ref param to hold the result</param>
      /// <returns>bool: Successful conversion</returns>
      private static bool GetNodeValue<T>(XPathNavigator xpn, ref T value)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

         try
         {
            // ValueAs converts using the node's text. A text that cannot become T, for example a
            // negative number for uint, is caught below and returns false with value unchanged.
            value = (T)xpn.ValueAs(typeof(T));
            return true;
         }
         catch (FormatException formEx)
         {
            ft.Except(formEx);
         }
         catch (InvalidCastException castEx)
         {
            ft.Except(castEx);
         }
         catch (OverflowException oflowEx)
         {
            ft.Except(oflowEx);
         }
         ft.Log("value:{0} for type:{1}", xpn.Value, typeof(T).Name);
         return false;
      }

      /// <summary>This function saves the in-memory xml to a requested file</summary>
      /// <param name="filename">string: the name of the file to save to</param>
      /// <returns>bool: success of operation</returns>
      /// <remarks>Mostly used for debug and test purposes</remarks>
      private bool SaveXmlFile(string filename)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "File:{0}", filename);
         try
         {
            _rwLock.AcquireReaderLock(LockTimeouts.Read);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = " ";
            settings.CloseOutput = true;

            // The writer closes the target file when closed, because CloseOutput is set.
            XmlWriter xmlw = XmlWriter.Create(filename, settings);
            _xpath.WriteSubtree(xmlw);
            xmlw.Close();
            return true;
         }
         catch (ArgumentNullException argNullEx)
         {
            ft.Except(argNullEx);
         }
         catch (ApplicationException appEx)
         {
            ft.Except(appEx);
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit();
         }
         return false;
      }

      /// <summary>Helper function to process and set the xml
      /// Used by the ObrotroWMIProvider interface function "Update"</summary>
      /// <param name="xmlStream">Stream: the xml containing the new config values</param>
      private void LoadXmlStream(Stream xmlStream)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
         try
         {
            // Reading through _xrs validates the default document against the schema while it
            // loads. A schema failure is turned into a ConfigurationException below.
            XmlReader xr = XmlReader.Create(xmlStream, _xrs);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xr);
            xr.Close();

            // Taking a new number here invalidates any Update that started earlier and has not yet
            // reached SetConfig.
            int sequence = Interlocked.Increment(ref _sequence);
            SetConfig(sequence, xmlDoc);
            ft.Exit();
         }
         catch (ArgumentNullException argNullEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, argNullEx.Message));
         }
         catch (XmlSchemaValidationException schemaValidationEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, schemaValidationEx.Message);
         }
         catch (XmlSchemaException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
         }
         catch (XmlException xmlEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, xmlEx.Message);
         }
      }

      /// <summary>Helper function to update the xml and navigator objects.</summary>
      /// <param name="sequence">int: the sequence number of the update for synchronization</param>
      /// <param name="xmlDoc">XmlDocument: the new xml document</param>
      /// <remarks>Threadsafe lock protected function}</remarks>
      private void SetConfig(int sequence, XmlDocument xmlDoc)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Sequence:{0}", sequence);
         
         try
         {
            _rwLock.AcquireWriterLock(LockTimeouts.Write);

            // if you were not the first update, return. The first update has already happened. Do not override
            if (sequence != Interlocked.CompareExchange(ref _sequence, 0, 0))
            {
               throw new ConfigurationException(ConfigurationException.ReasonEnum.OutOfSequenceUpdateRejected);
            }
            // The document, navigator and namespace manager are replaced together under the write
            // lock. Find always uses a matching navigator and prefix mapping, and the "pica"
            // prefix must be registered before any lookup runs.
            _xml = xmlDoc; 
            _xpath = _xml.CreateNavigator();
            _manager = new XmlNamespaceManager(_xpath.NameTable);

            _manager.AddNamespace(PorticaPrefix, PorticaNamespace);
         }
         catch (ApplicationException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_WriteLockTimeout);
         }
         catch (NullReferenceException refEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, refEx.Message));
         }
         catch (ArgumentException argEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, string.Format("{0} {1}", Resources.ConfigMgr_InternalError, argEx.Message));
         }
         finally
         {
            _rwLock.ReleaseLock();
            ft.Exit();
         }
      }

      private void WriteEventInvalidConfig(string logString)
      {
         ObrotroProvider.EventWriteErrorInvalidConfigurationUsed(logString);
      }

      private void WriteEventDefaultCfgError(string logString)
      {
         ObrotroProvider.EventWriteErrorDefaultConfigFailure("");
      }

      /// <summary>
      /// This parses with the basic settings, without schema validation. Only well-formedness is
      /// checked here.
      /// </summary>
      private XmlDocument ConvertStreamToDoc(Stream stream)
      {
         try
         {
            XmlReader xr = XmlReader.Create(stream, _basicXrs);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xr);
            xr.Close();

            return xmlDoc;
         }
         catch (ArgumentNullException argNullEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError,
               string.Format ("{0} {1}", Resources.ConfigMgr_InternalError, argNullEx.Message));
         }
         catch (XmlSchemaValidationException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed);
         }
         catch (XmlSchemaException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
         }
         catch (XmlException xmlEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, xmlEx.Message);
         }
      }

      /// <summary>
      /// The doc argument is loaded only when the file is read and parsed. A true result means doc
      /// now holds the override.
      /// </summary>
      private bool GetOnDiskDefaultOverride(ref ConfigurationDocument doc)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         bool dynamicOverride = false;
         // A missing file returns false. Any read, parse or access error is only logged and also
         // returns false, so an override can never stop the built-in default from loading.
         if (File.Exists(_defaultConfigPath))
         {
            Stream xmlStream = null;
            try
            {
               ft.Log("Reading on-disk config from: {0}", _defaultConfigPath);
               // Read sharing lets other readers open the file at the same time while preventing
               // writes during the read.
               xmlStream = File.Open(_defaultConfigPath, FileMode.Open, FileAccess.Read, FileShare.Read);
               XmlDocument xmlDoc = ConvertStreamToDoc(xmlStream);
               doc.LoadDocument(xmlDoc);
               dynamicOverride = true;
               ft.Log("Read successful.");
            }
            catch (ConfigurationException cex)
            {
               ft.Log("Ignoring default config override due to error: {0}", cex.Reason);
            }
            catch (ArgumentNullException ane)
            {
               ft.Log("Ignoring default config override due to error: {0}", ane.Message);
            }
            catch (ArgumentOutOfRangeException aore)
            {
               ft.Log("Ignoring default config override due to error: {0}", aore.Message);
            }
            catch (ArgumentException ae)
            {
               ft.Log("Ignoring default config override due to error: {0}", ae.Message);
            }
            catch (PathTooLongException ptle)
            {
               ft.Log("Ignoring default config override due to error: {0}", ptle.Message);
            }
            catch (DirectoryNotFoundException dnfe)
            {
               ft.Log("Ignoring default config override due to error: {0}", dnfe.Message);
            }
            catch (UnauthorizedAccessException uae)
            {
               ft.Log("Ignoring default config override due to error: {0}", uae.Message);
            }
            catch (FileNotFoundException fnfe)
            {
               ft.Log("Ignoring default config override due to error: {0}", fnfe.Message);
            }
            catch (NotSupportedException nse)
            {
               ft.Log("Ignoring default config override due to error: {0}", nse.Message);
            }
            catch (IOException iore)
            {
               ft.Log("Ignoring default config override due to error: {0}", iore.Message);
            }
            finally
            {
               if (xmlStream != null)
               {
                  xmlStream.Close();
               }
            }
         }
         else
         {
            ft.Log("There is no on-disk override present");
         }

         ft.Exit("Return: {0}", dynamicOverride);
         return dynamicOverride;
      }

      /// <summary>
      /// This validates the text against the schema through _xrs and discards the document. Only
      /// the exceptions matter, and each is mapped to a ConfigurationException reason.
      /// </summary>
      private void ValidateConfig(string config)
      {

         try
         {
            using (XmlReader xr = XmlReader.Create(new StringReader(config), _xrs))
            {
               XmlDocument xmlDoc = new XmlDocument();
               xmlDoc.Load(xr);
               return;
            }
         }
         catch (ArgumentNullException argNullEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError,
               string.Format("{0} {1}", Resources.ConfigMgr_InternalError, argNullEx.Message));
         }
         catch (XmlSchemaValidationException schemaValidationEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, schemaValidationEx.Message);
         }
         catch (XmlSchemaException)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
         }
         catch (XmlException xmlEx)
         {
            throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, xmlEx.Message);
         }
      }
      #endregion Private Methods

      #region Private Fields
      private XmlDocument _xml;
      private XPathNavigator _xpath;
      private XmlNamespaceManager _manager;
      private XmlReaderSettings _xrs;
      private XmlReaderSettings _basicXrs;
      private ReaderWriterLock _rwLock;
      /// <summary>
      /// This is the update counter. It is increased once per attempted install and compared in
      /// SetConfig.
      /// </summary>
      private int _sequence;

      #endregion

   }
}
