using System;
using System.IO;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This message is used to ask the RSAppManager for information about
    /// a pending application launch request.
    /// </summary>
    public class MsgAppLaunchInfoReq : Message
    {
        protected string _browserName;

        /// <summary>
        /// Construct an empty or null request message
        /// </summary>
        public MsgAppLaunchInfoReq()
            : base(MessageTypeAppLaunchInfoReq)
        {
        }

        /// <summary>
        /// Construct a request message from existing IOData sequence. 
        /// </summary>
        /// <param name="ioData">
        /// The data buffer that holds the already serialized MsgAppLaunchInfoReq message.
        /// </param>
        public MsgAppLaunchInfoReq(IOData ioData)
            : base(MessageTypeAppLaunchInfoReq, ioData)
        {
        }

        /// <summary>
        /// Construct a request message using browser name.
        /// </summary>
        /// <param name="browserName">
        /// Browser name of the pending application launch.
        /// </param>
        public MsgAppLaunchInfoReq(string browserName)
            : base(MessageTypeAppLaunchInfoReq)
        {
            // Stored without a null check; what a null string does on the wire is up to
            // IOData.Append.
            _browserName = browserName;
        }

        /// <summary>
        /// The browser name of the pending application that will get the icon associated
        /// with it.
        /// </summary>
        public string BrowserName
        {
            get { return _browserName; }
        }

        /// <remarks>
        /// Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgAppLaunchInfoReq(ioData);
        }

        /// <remarks>
        /// Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer
            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_browserName);
        }

        /// <remarks>
        /// Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _browserName, out fieldSize); offset += fieldSize;
        }
    }

    /// <summary>
    /// This message is in response to a request to fetch information about a pending
    /// application launch.
    /// </summary>
    public class MsgAppLaunchInfoRsp : Message
    {
        /// <summary>
        /// Application Information structure associated with a pending application launch.
        /// </summary>
        public MsgAppLaunchInfoRsp.AppDetails _appDetails;

        /// <summary>
        /// Construct an empty or null response message
        /// </summary>
        public MsgAppLaunchInfoRsp()
            : base(MessageTypeAppLaunchInfoRsp)
        {
        }

        /// <summary>
        /// Construct a response message from existing IOData sequence. 
        /// </summary>
        /// <param name="ioData">
        /// The data buffer that holds the already serialized MsgAppLaunchInfoRsp message.
        /// </param>
        public MsgAppLaunchInfoRsp(IOData ioData)
            : base(MessageTypeAppLaunchInfoRsp, ioData)
        {
        }

        /// <summary>
        /// Construct a response message using application details.
        /// </summary>
        /// <param name="appDetails">
        /// Application Information structure associated with a pending application launch.
        /// </param>
        public MsgAppLaunchInfoRsp(AppDetails appDetails)
            : base(MessageTypeAppLaunchInfoRsp)
        {
            _appDetails = appDetails;
        }

        /// <remarks>
        /// Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgAppLaunchInfoRsp(ioData);
        }

        /// <remarks>
        /// Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer
            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            // The nine fields are written in struct declaration order, strings first and then the
            // two ints and the long. Deserialize must mirror this order exactly.
            _ioData.Append(_appDetails.DisplayName);
            _ioData.Append(_appDetails.ConfiguredFTAs);
            _ioData.Append(_appDetails.CommandLineExecutable);
            _ioData.Append(_appDetails.CommandLineArguments);
            _ioData.Append(_appDetails.WorkingDirectory);
            _ioData.Append(_appDetails.CpuPriorityLevel);
            _ioData.Append(_appDetails.AudioRequired);
            _ioData.Append(_appDetails.WaitForPrinterCreation);
            _ioData.Append(_appDetails.Encryption);
        }

        /// <remarks>
        /// Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;

            // AppDetails is a struct field, so Extract can write through ref straight into its
            // members without a copy.
            _ioData.Extract(offset, ref _appDetails.DisplayName, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.ConfiguredFTAs, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.CommandLineExecutable, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.CommandLineArguments, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.WorkingDirectory, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.CpuPriorityLevel, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.AudioRequired, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.WaitForPrinterCreation, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appDetails.Encryption, out fieldSize); offset += fieldSize;
        }

        /// <summary>
        /// This structure is used to describe the application.
        /// </summary>
        public struct AppDetails
        {
            public string DisplayName; //display name
            public string ConfiguredFTAs;
            public string CommandLineExecutable; //path to exe
            public string CommandLineArguments;
            public string WorkingDirectory;
            public string CpuPriorityLevel;
            public int AudioRequired;
            public int WaitForPrinterCreation;
            public long Encryption;
        };
    }

    /// <summary>
    /// This message is used to ask the RSAppManager for an enumeration of the
    /// RS/PS associated with the sessionkey.
    /// </summary>
    public class MsgEnumRSAppsReq : Message
    {
        /// <summary>
        /// Session key returned by the PCM server.  This string is constructed by the server.
        /// </summary>
        protected string _sessionKey;

        /// <summary>
        /// Construct an empty or null request message
        /// </summary>
        public MsgEnumRSAppsReq()
            : base(MessageTypeEnumRSAppsReq)
        {
        }

        /// <summary>
        /// Construct a request message from existing IOData sequence. 
        /// </summary>
        /// <param name="ioData">
        /// The data buffer that holds the already serialized MsgEnumRSAppsReq message.
        /// </param>
        public MsgEnumRSAppsReq(IOData ioData)
            : base(MessageTypeEnumRSAppsReq, ioData)
        {
        }

        /// <summary>
        /// Construct a request message using session key.
        /// </summary>
        /// <param name="sessionKey">
        /// Session Key.
        /// </param>
        public MsgEnumRSAppsReq(string sessionKey)
            : base(MessageTypeEnumRSAppsReq)
        {
            _sessionKey = sessionKey;
        }

        /// <summary>
        /// The SessionKey.
        /// </summary>
        public string SessionKey
        {
            get { return _sessionKey; }
        }

        /// <remarks>
        /// Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgEnumRSAppsReq(ioData);
        }

        /// <remarks>
        /// Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer
            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            _ioData.Append(_sessionKey);
        }

        /// <remarks>
        /// Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _sessionKey, out fieldSize); offset += fieldSize;
        }
    }

    /// <summary>
    /// This message is in response to a request to enumerate Seamless Apps.
    /// </summary>
    public class MsgEnumRSAppsRsp : Message
    {
        /// <summary>
        /// Structure representing the Seamless Apps for a particular session key.
        /// </summary>
        public MsgEnumRSAppsRsp.RSAppInfo[] _rsAppInfo;

        /// <summary>
        /// This count, not _rsAppInfo.Length, controls how many entries Serialize writes. It must
        /// not exceed the array length, or indexing throws.
        /// </summary>
        public int _rsAppCount;


        /// <summary>
        /// Construct an empty or null response message
        /// </summary>
        public MsgEnumRSAppsRsp()
            : base(MessageTypeEnumRSAppsRsp)
        {
        }

        /// <summary>
        /// Construct a response message from existing IOData sequence. 
        /// </summary>
        /// <param name="ioData">
        /// The data buffer that holds the already serialized MsgEnumRSAppsRsp message.
        /// </param>
        public MsgEnumRSAppsRsp(IOData ioData)
            : base(MessageTypeEnumRSAppsRsp, ioData)
        {
        }

        /// <summary>
        /// Construct a Enum Seamless App response message.
        /// </summary>
        /// <param name="rsAppInfo">
        /// Seamless App Information structure.
        /// </param>
        public MsgEnumRSAppsRsp(RSAppInfo[] rsAppInfo,
                                int rsAppCount)
            : base(MessageTypeEnumRSAppsRsp)
        {
            _rsAppInfo = rsAppInfo;
            _rsAppCount = rsAppCount;
        }

        /// <remarks>
        /// Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgEnumRSAppsRsp(ioData);
        }

        /// <remarks>
        /// Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer to zero
            // protocol version 0, non-zero
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            // The count goes before the entries so the reader knows how many RSAppInfo blocks
            // follow.
            _ioData.Append(_rsAppCount);                // Number of Seamless Apps
            for (int i = 0; i < _rsAppCount; i++)       // Populate the list of Seamless Apps with app info
            {
                _ioData.Append(_rsAppInfo[i].DisplayName);
                _ioData.Append(_rsAppInfo[i].BrowserName);
                _ioData.Append(_rsAppInfo[i].Description);
                _ioData.Append(_rsAppInfo[i].CommandLineExecutable);
                _ioData.Append(_rsAppInfo[i].CommandLineArguments);
                _ioData.Append(_rsAppInfo[i].WorkingDirectory);
                _ioData.Append(_rsAppInfo[i].StartMenuFolder);
                _ioData.Append(_rsAppInfo[i].AddToStartMenu);
                _ioData.Append(_rsAppInfo[i].AddToClientDesktop);
                _ioData.Append(_rsAppInfo[i].UserArbitraryParameters);
                _ioData.Append(_rsAppInfo[i].IconLength);
                // The icon bytes follow only when IconLength is positive. Zero or a negative
                // length means no icon bytes on the wire.
                if (_rsAppInfo[i].IconLength > 0)
                {
                    _ioData.Append(_rsAppInfo[i].Icon);
                }
                _ioData.Append(_rsAppInfo[i].FTAsLength);
                // Same rule for file type associations: the five strings per FTA are written only
                // for a positive count, and each FTA is written in field order.
                if (_rsAppInfo[i].FTAsLength > 0)
                {
                    for (int j = 0; j < _rsAppInfo[i].FTAsLength; j++)
                    {
                        _ioData.Append(_rsAppInfo[i].FTAs[j].Description);
                        _ioData.Append(_rsAppInfo[i].FTAs[j].Extension);
                        _ioData.Append(_rsAppInfo[i].FTAs[j].Handler);
                        _ioData.Append(_rsAppInfo[i].FTAs[j].MimeType);
                        _ioData.Append(_rsAppInfo[i].FTAs[j].OpenArguments);
                    }
                }
            }
        }

        /// <summary>
        /// One file type association. Its five strings go on the wire in declaration order.
        /// </summary>
        public struct Fta {
            public string Description;
            public string Extension;
            public string Handler;
            public string MimeType;
            public string OpenArguments;
        }

        /// <summary>
        /// Field order here is the wire order used by Serialize and Deserialize. Reordering members
        /// does not change the wire format, but the calls must stay paired.
        /// </summary>
        public struct RSAppInfo
        {
            public string DisplayName;           // Display name in the Link Info section of the ICA
            public string BrowserName;           // Browser name of the application
            public string Description;           // Folder Description and Sub folder Description separted by |
            public string CommandLineExecutable; // Executable Path
            public string CommandLineArguments;  // Command Line arguments
            public string WorkingDirectory;      // Working directory
            public string StartMenuFolder;       // Folder name to be placed in the start menu of the client desktop
            public int AddToStartMenu;           // Add to Start Menu option
            public int AddToClientDesktop;       // Add to the Client Desktop option
            public int UserArbitraryParameters;  // Enable User Arbitrary Parameters  1 enabled, 0 disabled
            /// <summary>
            /// Number of icon bytes. Icon is present only when this is greater than zero.
            /// </summary>
            public int IconLength;               // Icon length value
            public byte[] Icon;                  // Actual icon in binary format
            /// <summary>
            /// Number of FTA entries in FTAs, not a byte length, despite the comment beside it.
            /// </summary>
            public int FTAsLength;               // FTA byte array length
            public Fta[] FTAs;                   // Seamless App FTAs container
        };

        /// <remarks>
        /// Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;
           
            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _rsAppCount, out fieldSize); offset += fieldSize;
            // Bounds the count before allocating. Every entry takes at least one byte, so a count
            // larger than the bytes left cannot be valid. For example, 10 bytes left with a count
            // of 50 is rejected rather than allocating 50 entries.
            if (_rsAppCount < 0 || _rsAppCount > _ioData.Size - offset)
            {
                throw new InvalidDataException("Seamless app count exceeds the message data.");
            }
            // Entries stay default (null strings, zero ints) until filled, so a failed extract
            // part-way leaves a partly filled array.
            _rsAppInfo = new RSAppInfo[_rsAppCount]; 
            for (int i = 0 ; i < _rsAppCount; i++ )   
            {
                _ioData.Extract(offset, ref _rsAppInfo[i].DisplayName, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].BrowserName, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].Description, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].CommandLineExecutable, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].CommandLineArguments, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].WorkingDirectory, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].StartMenuFolder, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].AddToStartMenu, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].AddToClientDesktop, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].UserArbitraryParameters, out fieldSize); offset += fieldSize;
                _ioData.Extract(offset, ref _rsAppInfo[i].IconLength, out fieldSize); offset += fieldSize;
                if (_rsAppInfo[i].IconLength > 0)
                {
                    // Rejects an icon length larger than the remaining data before allocating the
                    // buffer. For example, 200 bytes left with IconLength 5000 throws.
                    if (_rsAppInfo[i].IconLength > _ioData.Size - offset)
                    {
                        throw new InvalidDataException("Icon length exceeds the message data.");
                    }
                    // The array is pre-sized to IconLength before Extract fills it. Extract is
                    // given this array by ref.
                    _rsAppInfo[i].Icon = new byte[_rsAppInfo[i].IconLength];
                    _ioData.Extract(offset, ref _rsAppInfo[i].Icon, out fieldSize); offset += fieldSize;
                }
                _ioData.Extract(offset, ref _rsAppInfo[i].FTAsLength, out fieldSize); offset += fieldSize;
                if (_rsAppInfo[i].FTAsLength > 0)
                {
                    // The same bound applies to the FTA count before the Fta array is allocated.
                    if (_rsAppInfo[i].FTAsLength > _ioData.Size - offset)
                    {
                        throw new InvalidDataException("FTA count exceeds the message data.");
                    }
                    _rsAppInfo[i].FTAs = new Fta[_rsAppInfo[i].FTAsLength];
                    for (int j = 0; j < _rsAppInfo[i].FTAsLength; j++)
                    {
                        _ioData.Extract(offset, ref _rsAppInfo[i].FTAs[j].Description, out fieldSize); offset += fieldSize;
                        _ioData.Extract(offset, ref _rsAppInfo[i].FTAs[j].Extension, out fieldSize); offset += fieldSize;
                        _ioData.Extract(offset, ref _rsAppInfo[i].FTAs[j].Handler, out fieldSize); offset += fieldSize; 
                        _ioData.Extract(offset, ref _rsAppInfo[i].FTAs[j].MimeType, out fieldSize); offset += fieldSize;
                        _ioData.Extract(offset, ref _rsAppInfo[i].FTAs[j].OpenArguments, out fieldSize); offset += fieldSize;
                    }
                }
            }
        }
    }

    /// <summary>
    /// This message is used to notify the RSAppManager that a Seamless Windowing
    /// related event has occured.
    /// 
    /// This message is sent to the RSAppManager on the PSN to notify the server
    /// when a Seamless Windowing session has terminated.
    /// </summary>
    public class MsgNotifyAppEvent : Message
    {
        /// <summary>
        /// Holds an AppEventNotificationType value as an int for the wire. NotificationType casts
        /// it back without any range check.
        /// </summary>
        protected int _appEvent;
        protected int _sessionId;
        protected string _browserName;

        /// <summary>
        /// Construct an empty or null request message
        /// </summary>
        public MsgNotifyAppEvent()
            : base(MessageTypeNotifyAppEvent)
        {
        }

        /// <summary>
        /// Construct a request message from existing IOData sequence. 
        /// </summary>
        /// <param name="ioData">
        /// The data buffer that holds the already serialized MsgNotifyAppEvent message.
        /// </param>
        public MsgNotifyAppEvent(IOData ioData)
            : base(MessageTypeNotifyAppEvent, ioData)
        {
        }

        /// <summary>
        /// Construct a MsgNotifyAppEvent message.
        /// </summary>
        /// <param name="appEvent">
        /// The type of event being reported to the RSAppManager.
        /// </param>
        /// <param name="sessionId">
        /// The session ID of this session as reported by Terminal Services APIs.
        /// </param>
        /// <param name="browserName">
        ///  The browser name of the application launched on the bubble.
        /// </param>
        public MsgNotifyAppEvent(int appEvent,
                                 int sessionId,
                                 string browserName)
            : base(MessageTypeNotifyAppEvent)
        {
            _appEvent = appEvent;
            _sessionId = sessionId;
            _browserName = browserName;
        }

        /// <remarks>
        /// Implementation of the abstract .Clone() method.
        /// </remarks>
        public override Message Clone(IOData ioData)
        {
            return new MsgNotifyAppEvent(ioData);
        }

        /// <remarks>
        /// Implementation of the abstract .Serialize() method. 
        /// </remarks>
        public override void Serialize()
        {
            _ioData.Size = 0;          // reset ioData buffer
            // protocol version 0
            _ioData.Append(_messageType);
            _ioData.Append(_flags);
            _ioData.Append(_linkedId);
            // Event, session and browser name are written in this order, and Deserialize reads
            // them in the same order.
            _ioData.Append(_appEvent);
            _ioData.Append(_sessionId);
            _ioData.Append(_browserName);
        }

        /// <remarks>
        /// Implementation of the abstract .Deserialize() method.
        /// </remarks>
        public override void Deserialize()
        {
            int offset = 0, fieldSize = 0;

            // Protocol ver 0
            _ioData.Extract(offset, ref _messageType, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _flags, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _linkedId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _appEvent, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _sessionId, out fieldSize); offset += fieldSize;
            _ioData.Extract(offset, ref _browserName, out fieldSize); offset += fieldSize;
        }

        /// <summary>
        /// Gets this notification's type.
        /// </summary>
        /// <value>
        /// The type of this notification.
        /// </value>
        public AppEventNotificationType NotificationType
        {
            // An int that matches no defined enum member still casts and is returned as is.
            get { return (AppEventNotificationType)_appEvent; }
        }

        /// <summary>
        /// Gets this notification's session ID..
        /// </summary>
        /// <value>
        /// The session ID of this notification.
        /// </value>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// Gets this notification's browser name.
        /// </summary>
        /// <value>
        /// The browser name of the event subject.
        /// </value>
        public string BrowserName
        {
            get { return _browserName; }
        }
    }
}
