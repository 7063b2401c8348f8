/*
 * Repairs a user layer by undoing what app-layer packages left in it. For each revision listed in
 * the user's UserLayerRepair*.json files, it finds that package's binary revision-rules file,
 * parses it, and deletes the files, directories, registry keys and values the rules name.
 * RepairUserLayer drives the flow: it mounts the user-layer volume once, loads its
 * PUEPTemplate.hive under HKLM as RSD_UepMount when present, and hands each rules file to
 * ProcessAppLayerRules. RuleProcessor reads the file through Deserializer, PackageRevisionRules
 * and PackageRevisionRule, applies the rules in file order and removes the collected directories
 * afterwards. The hive, any app-layer disk and the mount folders are released at the end, and a
 * failure is recorded as the user's logon error.
 */
using CLAP;
using Castle.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using System.IO;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Resources;
using Uni.Core.ResourceManagement;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.Core.Utilities;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Uni.Core.Base;
using Uni.Core.Contract;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;
using Uni.Core.Interfaces;
using Uni.Core.LayerAnalysis;

using log4net;
using System.Reflection;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Public entry points are RepairUserLayer and ProcessAppLayerRules, and the attribute ties the
    /// service to the elastic layering mode. The nested types hold the rules-file parser and the
    /// rule executor, and the outer fields hold the services they are built with.
    /// </summary>
    [SupportedLayeringModes(ElasticLayerMode.ElasticLayering)]
    public class UserLayerRepairService : IUserLayerRepairService
    {
        /// <summary>
        /// A single static logger serves this type and every nested class, which all log through
        /// it; it is named after the declaring type found by reflection.
        /// </summary>
        private static readonly log4net.ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // FILE TYPE ID 5804

        private static readonly byte[] SigMsg = new byte[] { (byte)'@', (byte)'U', (byte)'M' };
        /// <summary>
        /// Every message header must start with SigMsg and every block header with SigBlk, compared
        /// byte for byte with SequenceEqual; a mismatch makes deserialization throw
        /// InvalidOperationException.
        /// </summary>
        private static readonly byte[] SigBlk = new byte[] { (byte)'@', (byte)'B', (byte)'L' };
        

        /// <summary>
        /// The rule's flags field is compared for exact equality, not tested as a bit, so a flags
        /// value of 3 does not count as a directory or key. Flag 1 selects whole-key deletion for
        /// registry rules and deferred directory handling for file rules.
        /// </summary>
        private const int PrrFlagDirOrKey = 1;
        /// <summary>
        /// Object type 1 routes a rule to registry handling. Any other value goes to file handling,
        /// which acts only on types 2, 3 and 4 and ignores the rest.
        /// </summary>
        private const int PrrObjTypeRegistry = 1;
        private const int PrrObjTypeGenericFile = 2;               // not specific to any metadata file type
        private const int PrrObjTypeControlFile = 3;               // LayerControl.uni
        private const int PrrObjTypeDataFile = 4;                   // LayerV1.uni, LayerV2.recipe
        private const int PrrTriggerAlways = 1;
        private const int PrrTriggerOnAppAdditionOrRemoval = 2;
        private const int PrrTriggerOnAppAddition = 3;
        private const int PrrTriggerOnAppRemoval = 4;
        /// <summary>
        /// This is the only operation acted on; rules with any other operation value are logged and
        /// skipped for both registry and file objects.
        /// </summary>
        private const int PrrOperationDeleteObject = 1;
        /// <summary>
        /// These are the field sizes of the fixed headers: a message header is 3 + 33 + 4 + 2 + 42
        /// = 84 bytes and a block header is 3 + 1 + 4 + 4 + 2 + 2 = 16 bytes.
        /// </summary>
        private const int SigSize = 3;
        private const int MaxMsgName = 33;
        /// <summary>
        /// The message header's version must equal this value exactly, otherwise the whole rules
        /// file is rejected before any rule is read.
        /// </summary>
        private const int MmfHeaderVersion = 2;
        private const int MsgReservedBytes = 42;


        /// <summary>
        /// In-memory form of the 84-byte message header. Deserializer fills it in the file order
        /// signature, name, id, version, reserved, which differs from the order the fields are
        /// declared here.
        /// </summary>
        private class SerialHeader
        {
            public uint    MsgId;
            public ushort  Version;
            public byte[]  Sig = new byte[SigSize];
            public byte[]  MsgName = new byte[MaxMsgName];
            public byte[]  Reserved = new byte[MsgReservedBytes];
        }


        /// <summary>
        /// In-memory form of the 16-byte block header that comes before the package id section,
        /// before the rule array and before every single rule. After reading, only Sig and
        /// TotalElements are consulted.
        /// </summary>
        private class SerialBlockHeader
        {
            public byte    BlockType;
            public uint    DataTypeId;
            public uint    TotalElements;
            public ushort  ArrayDataType;
            public ushort  ArrayDataTypeSize;
            public byte[]  Sig = new byte[SigSize];
        }


        /// <summary>
        /// Sequential reader over the rules file: each call consumes bytes from the current stream
        /// position, so callers must read fields in exactly the file's order. Integers are decoded
        /// with BitConverter, which uses the platform byte order, little-endian on x86 and x64
        /// Windows.
        /// </summary>
        private class Deserializer
        {
            private readonly BinaryReader _binReader;

            public Deserializer(BinaryReader binReader)
            {
                _binReader = binReader;
            }

            /// <summary>
            /// Consumes 84 bytes. The passed object's fields are overwritten, and its preallocated
            /// arrays are replaced by the arrays ReadBytes returns.
            /// </summary>
            public void ReadMessageHeader(ref SerialHeader msgHeader)
            {
                msgHeader.Sig     = ReadByteArray(SigSize);
                msgHeader.MsgName = ReadByteArray(MaxMsgName);
                msgHeader.MsgId   = ReadUint32();
                msgHeader.Version = ReadUint16();
                msgHeader.Reserved = ReadByteArray(MsgReservedBytes);
            }


            /// <summary>
            /// The signature is not checked here, so every caller compares Sig with SigBlk itself
            /// after the 16 bytes are read.
            /// </summary>
            public void ReadBlockHeader(ref SerialBlockHeader blkHeader)
            {
                blkHeader.Sig = ReadByteArray(SigSize);
                blkHeader.BlockType = ReadByte();
                blkHeader.DataTypeId = ReadUint32();
                blkHeader.TotalElements = ReadUint32();
                blkHeader.ArrayDataType = ReadUint16();
                blkHeader.ArrayDataTypeSize = ReadUint16();
            }


            /// <summary>
            /// ReadBytes returns fewer bytes at the end of the stream, so a truncated file makes
            /// the indexing here throw, and BitConverter throw in the wider readers; these
            /// exceptions end parsing and are caught in RunRulesFromPackage.
            /// </summary>
            private byte ReadByte()
            {
                return _binReader.ReadBytes(1)[0];
            }


            private ushort ReadUint16()
            {
                return BitConverter.ToUInt16(_binReader.ReadBytes(2), 0);
            }


            public uint ReadUint32()
            {
                return BitConverter.ToUInt32(_binReader.ReadBytes(4), 0);
            }


            public ulong ReadUint64()
            {
                return BitConverter.ToUInt64(_binReader.ReadBytes(8), 0);
            }


            public byte[] ReadByteArray(int bytesToRead)
            {
                return _binReader.ReadBytes(bytesToRead);
            }


            /// <summary>
            /// Reads a UTF-16 string whose length is given in bytes and includes a two-byte
            /// terminator. The first length - 2 bytes are decoded and the terminator is skipped by
            /// seeking; for example, length 10 reads 8 bytes (four characters) and then moves 2
            /// bytes on. Length 0 reads nothing and yields null. The seek needs a seekable stream,
            /// which the FileStream opened in RunRulesFromPackage is.
            /// </summary>
            public string ReadString(int length)
            {
                if (length == 0)
                {
                    return null;
                }

                byte[] ustring = _binReader.ReadBytes(length - 2); // BE reads 2 bytes
                _binReader.BaseStream.Seek(2, SeekOrigin.Current);
                return System.Text.UnicodeEncoding.Unicode.GetString(ustring);
            }
        }


        /// <summary>
        /// One rule record: a block header, then trigger, operation, flags and object type as
        /// 32-bit values, then a length-prefixed first path and an optional length-prefixed second
        /// string. The getters expose the values that ProcessRule and its helpers branch on.
        /// </summary>
        private class PackageRevisionRule
        {
            private uint  _trigger;
            private uint  _operation;
            private uint  _flags;
            private uint  _objType;
            private uint  _string1Length;
            private string  _string1;
            private uint _string2Length;
            private string _string2;

            public bool IsObjectDirOrKey
            {
                get {  return _flags == PrrFlagDirOrKey; }
            }

            public uint FlagsFieldGet
            {
                get { return _flags; }
            }

            public uint OperationTypeGet
            {
                get { return _operation; }
            }

            public uint ObjectTypeGet
            {
                get { return _objType; }
            }

            public string  ObjectPathOneGet
            {
                get { return _string1; }
            }

            public string  ObjectPathTwoGet
            {
                get { return _string2; }
            }

            /// <summary>
            /// Consumes exactly one rule from the current position, so the outer loop depends on
            /// each call leaving the reader at the next rule's block header. When the second length
            /// is 0, no bytes are read and _string2 stays null, which a registry value rule passes
            /// on as the key's default value.
            /// </summary>
            public void Deserialize(Deserializer desHandle)
            {
                SerialBlockHeader blkHeader = new SerialBlockHeader();

                desHandle.ReadBlockHeader(ref blkHeader);
                // A wrong signature throws, and the exception also discards the rules already
                // parsed, because RunRulesFromPackage then returns without running any rule.
                if (!blkHeader.Sig.SequenceEqual(SigBlk))
                {
                    Console.WriteLine("deserialize: Block header is invalid: sig {0}",
                                      blkHeader.Sig);
                    throw new System.InvalidOperationException(String.Format("deserialize: Block header is invalid: sig {0}",
                                                                             blkHeader.Sig));
                }

                _trigger   = desHandle.ReadUint32();
                _operation = desHandle.ReadUint32();
                _flags     = desHandle.ReadUint32();
                _objType   = desHandle.ReadUint32();
                _string1Length = desHandle.ReadUint32();
                _string1 = desHandle.ReadString((int)_string1Length);
                _string2Length = desHandle.ReadUint32();
                if (_string2Length != 0)
                {
                    _string2 = desHandle.ReadString((int)_string2Length);
                }
            }
        }


        /// <summary>
        /// Whole-file parser. The layout is a message header, a block header, the 64-bit package id
        /// and 44 reserved bytes, then an array block header whose TotalElements gives the number
        /// of rule records that follow. Parsed rules collect in _rules in file order.
        /// </summary>
        private class PackageRevisionRules
        {
            private static readonly int PackageRevRulesReserved = 44;
            private const int IdClass = 5804;
            private readonly ulong  _packageId;
            private byte[]  _reserved = new byte[PackageRevRulesReserved];
            private readonly List<PackageRevisionRule>  _rules = new List<PackageRevisionRule>();


            public List<PackageRevisionRule>   ruleListGet
            {
                get { return _rules; }
            }


            /// <summary>
            /// The expected package id is kept only for comparison with the id read from the file.
            /// </summary>
            public PackageRevisionRules(ulong packageId)
            {
                _packageId = packageId;
                Array.Clear(_reserved, 0, PackageRevRulesReserved);
            }

            public void Deserialize(Deserializer desHandle)
            {
                SerialHeader msgHeader = new SerialHeader();
                desHandle.ReadMessageHeader(ref msgHeader);
                // All three checks must pass: the signature, a message id equal to IdClass, and
                // version 2. Any mismatch throws before a byte of rule data is read.
                if (!msgHeader.Sig.SequenceEqual(SigMsg) || msgHeader.MsgId != IdClass || msgHeader.Version != MmfHeaderVersion)
                {
                    Log.InfoFormat("deserialize: Message header is invalid: sig {0} msgID {1} version {2}",
                                   msgHeader.Sig, msgHeader.MsgId, msgHeader.Version);
                    throw new System.InvalidOperationException("deserialize: Message header is invalid");
                }

                SerialBlockHeader blkHeader = new SerialBlockHeader();
                desHandle.ReadBlockHeader(ref blkHeader);
                if (!blkHeader.Sig.SequenceEqual(SigBlk))
                {
                    Log.InfoFormat("deserialize: Block header is invalid: sig {0}",
                                   blkHeader.Sig);
                    throw new System.InvalidOperationException("deserialize: Block header is invalid");
                }

                // read the package Id
                ulong thisPackageId = desHandle.ReadUint64();
                // A different package id is only logged at debug level. Parsing continues and the
                // rules still run.
                if (thisPackageId != _packageId)
                {
                    Log.DebugFormat("deserialize: Package IDs don't match. Expected {0:X} found {1:X}", _packageId, thisPackageId);
                }

                _reserved = desHandle.ReadByteArray(PackageRevRulesReserved);

                SerialBlockHeader arrayHeader = new SerialBlockHeader();
                desHandle.ReadBlockHeader(ref arrayHeader);
                if (!arrayHeader.Sig.SequenceEqual(SigBlk))
                {
                    Log.InfoFormat("deserialize: Array header is invalid: sig {0}",
                                   arrayHeader.Sig);
                    throw new System.InvalidOperationException("deserialize: Array header is invalid");
                }

                // Each pass reads one rule. With TotalElements 0 the list stays empty, and
                // RunRulesFromPackage runs no rules and has no directories to remove.
                for (int i = 0; i < arrayHeader.TotalElements; i++)
                {
                    PackageRevisionRule oneRule = new PackageRevisionRule();
                    oneRule.Deserialize (desHandle);
                    _rules.Add (oneRule);
                }
            }
        }


        /// <summary>
        /// Applies one package's rules to a mounted user layer. File rules resolve against
        /// _userLayerMountPoint, and registry rules resolve against the hive named by
        /// _rsdMountPoint under HKLM. Directory deletions are deferred into _dirsToCheckForRemoval
        /// and done after all rules; the list is never cleared, so a second run on the same
        /// instance would retry the earlier directories too.
        /// </summary>
        private class RuleProcessor
        {
            #region private

            private readonly String _userLayerMountPoint;
            private readonly String _ruleFilePath;
            private readonly String _rsdMountPoint;
            private readonly ulong  _packageId;

            /// <summary>
            /// Holds the directories named by delete rules, newest first because entries are added
            /// with AddFirst; they are deleted only at the end of RunRulesFromPackage.
            /// </summary>
            private readonly LinkedList<string> _dirsToCheckForRemoval = new LinkedList<string>();

            private readonly IRegistryRoot  _regRoot;
            private readonly IFileService  _fileService;
            private readonly IFileInfoService _fileInfoService;
            private readonly IDeleteTokenService _deleteTokenService;
            private readonly INativeMethods _nativeMethods;

            #endregion


            #region public

            /// <summary>
            /// A null rsdMountPoint turns every registry rule into a no-op, while file rules still
            /// run.
            /// </summary>
            public RuleProcessor(ulong packageId, String ruleFilePath, String userLayerMountPoint, String rsdMountPoint, IRegistryRoot regRoot, IFileService fileService, IFileInfoService fileInfoService, IDeleteTokenService deleteTokenService, INativeMethods nativeMethods)
		    {
                _userLayerMountPoint = userLayerMountPoint;
                _ruleFilePath = ruleFilePath;
                _rsdMountPoint = rsdMountPoint;
                _packageId = packageId;
                _regRoot = regRoot;
                _fileService = fileService;
                _fileInfoService = fileInfoService;
                _deleteTokenService = deleteTokenService;
                _nativeMethods = nativeMethods;
            }


            /// <summary>
            /// Load the package revision rules file and process the rules found within the file.
            /// </summary>
            /// <param name="context">Request context</param>
            public void RunRulesFromPackage(IRequestContext context)
            {
                PackageRevisionRules ruleList = new PackageRevisionRules(_packageId);

                Log.InfoFormat("package P{0}, opening rule file {1}", _packageId, _ruleFilePath);
                
                List<PackageRevisionRule> primRuleList;
                // The file is opened through context.AsUser, so it is read with the user's access
                // rather than the service's. Any open or parse failure logs and returns before a
                // single rule runs, so a corrupt file changes nothing on the layer.
                try
                {
                    using (FileStream fs = context.AsUser(() => _fileService.OpenRead(_ruleFilePath)))
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        Deserializer desHandle = new Deserializer(br);
                        ruleList.Deserialize(desHandle);
                        primRuleList = ruleList.ruleListGet;
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Error opening or deserialiing rules file '{0}': {1}", _ruleFilePath, e.Message);
                    return;
                }

                Log.InfoFormat("package P{0}, running {1} rules", _packageId, primRuleList.Count);

                // Rules run in file order. Because one try surrounds the whole loop, an exception
                // escaping ProcessRule stops the remaining rules; registry handling catches its
                // own errors, and file deletes are wrapped as well.
                try
                {
                    foreach (PackageRevisionRule oneRule in primRuleList)
                    {
                        ProcessRule(oneRule);
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Error processing rules from rules file '{0}': {1}", _ruleFilePath, e.Message);
                }

                // Directories are removed only after every rule, so the files inside them are
                // deleted first. With AddFirst ordering, rules for A and then A\B give the list
                // A\B, A, so removing A\B can empty A before A is tried. Non-empty directories
                // fail quietly inside DeleteDirectory.
                try
                {
                    foreach (string oneDir in _dirsToCheckForRemoval)
                    {
                        DeleteDirectory(oneDir);
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Error processing possibly empty directories list: {0}", e.Message);
                }

                Log.InfoFormat("runRulesFromPackage: package P{0} complete", _packageId);
            }

            #endregion


            #region private

            /// <summary>
            /// Only object type 1 counts as registry. Every other value, including unknown ones, is
            /// passed to ProcessFileRule, which filters again.
            /// </summary>
            private void ProcessRule(PackageRevisionRule rule)
            {
                if (rule.ObjectTypeGet == PrrObjTypeRegistry)
                {
                    ProcessRegistryRule(rule);
                }
                else
                {
                    ProcessFileRule(rule);
                }
            }


            /// <summary>
            /// Registry rules act on the hive loaded under the name in _rsdMountPoint. The rule's
            /// first path is appended to that name with no separator added, so it must start with a
            /// backslash: RSD_UepMount plus \Software\X gives RSD_UepMount\Software\X under HKLM.
            /// </summary>
            private void ProcessRegistryRule(PackageRevisionRule rule)
            {
                // don't run-registry rules if there's not RSD mount point
                if (_rsdMountPoint == null)
                {
                    return;
                }

                // Every exception is logged here, so a failing registry rule never stops the rules
                // that follow it.
                try
                {
                    if (rule.OperationTypeGet != PrrOperationDeleteObject)
                    {
                        Log.InfoFormat("processRegistryRule: not processing non-delete rule operation of type {0}", rule.OperationTypeGet);
                    }
                    else
                    {
                        string rsdKeyName = _rsdMountPoint + rule.ObjectPathOneGet;
                        if (!IsAllowedRegistryPath(rsdKeyName))
                        {
                            Log.DebugFormat("not-allowed path, skipping rule for key '{0}'", rsdKeyName);
                        }
                        else
                        {
                            // Flags 1 deletes the whole key tree; any other flags value deletes
                            // only the value named by the rule's second string.
                            if (rule.FlagsFieldGet == PrrFlagDirOrKey)
                            {
                                NukeThisKey(rsdKeyName);
                            }
                            else
                            {
                                NukeThisValue(rsdKeyName, rule.ObjectPathTwoGet);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("processRegistryRule: Exception {0}", e);
                }
            }


            /// <summary>
            /// The key is opened with default permission checks only to test that it exists, and
            /// the handle is disposed straight away; a null handle means the key is absent.
            /// </summary>
            private bool KeyExists(String keyPath)
            {
                bool ret;
                using (var keyHandle = _regRoot.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.Default))
                {
                    ret = (keyHandle != null);
                }
                return ret;
            }


            /// <summary>
            /// Deletes the key tree if it exists; otherwise it looks for the delete-token key
            /// formed with DeleteTokenPostFix and deletes that. The retried flag records that the
            /// delete threw, and only when it did not throw is existence checked again, with a key
            /// still present only logged. Nothing here throws to the caller, because access errors
            /// land in the outer catch.
            /// </summary>
            private void NukeThisKey(String keyName)
            {
                bool retried = false;

                try
                {
                    // does the key still exist
                    if (KeyExists(keyName))
                    {
                        Log.InfoFormat("delete key '{0}'", keyName);

                        try
                        {
                            // throwOnMissingSubKey is false, so a key that disappears between the
                            // existence check and this call is not an error.
                            _regRoot.LocalMachine.DeleteSubKeyTree(keyName, false);
                        }
                        catch (Exception e)
                        {
                            Log.WarnFormat("failed to delete key '{0}': {1}", keyName, e.Message);
                            retried = true;
                        }

                        if (!retried && KeyExists(keyName))
                        {
                            Log.WarnFormat("failed to delete key '{0}'", keyName);
                        }
                    }
                    else
                    {
                        string delTokenKeyName = keyName + DeleteTokenPostFix;

                        if (KeyExists(delTokenKeyName))
                        {
                            Log.InfoFormat("delete delToken-key '{0}'", keyName);

                            try
                            {
                                _regRoot.LocalMachine.DeleteSubKeyTree(delTokenKeyName, false);
                            }
                            catch (Exception e)
                            {
                                Log.WarnFormat("failed to delete delToken-key '{0}': {1}", keyName, e.Message);
                                retried = true;
                            }

                            if (!retried && KeyExists(delTokenKeyName))
                            {
                                Log.WarnFormat("failed to delete delToken-key '{0}'", keyName);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("failed to access key '{0}': {1}", keyName, e.Message);
                }
            }


            /// <summary>
            /// GetValue returns the supplied null when the value is missing, so null means absent;
            /// a null valueName tests the key's default value.
            /// </summary>
            private bool KeyValueExists(IRegKey keyHandle, String valueName)
            {
                return keyHandle.GetValue(valueName, null, RegistryValueOptions.None) != null;
            }


            /// <summary>
            /// Follows the same pattern as NukeThisKey for a single value: open the key writable,
            /// delete the value if it exists, otherwise delete its delete-token value, then check
            /// again. A key that cannot be opened, giving a null handle, is skipped silently.
            /// </summary>
            private void NukeThisValue(String keyName, String valueName)
            {
                bool retried = false;

                // this could be the 'default' value for the Key
                String valueDisplay = valueName ?? "<default>";

                try
                {
                    // ReadWriteSubTree is needed because DeleteValue is called on this same
                    // handle.
                    using (IRegKey keyHandle = _regRoot.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (keyHandle != null)
                        {
                            // does the value still exist
                            if (KeyValueExists(keyHandle, valueName))
                            {
                                Log.InfoFormat("delete key-value '{0} -> {1}'", keyName, valueDisplay);

                                try
                                {
                                    // throwOnMissingValue is false, so a value that vanishes after
                                    // the existence check is ignored.
                                    keyHandle.DeleteValue(valueName,
                                                          false);
                                }
                                catch (Exception e)
                                {
                                    Log.WarnFormat("failed to delete key-value '{0} -> {1}': {2}", keyName, valueDisplay, e.Message);
                                    retried = true;
                                }

                                if (!retried && KeyValueExists(keyHandle, valueName))
                                {
                                    Log.WarnFormat("still exists, failed to delete key-value '{0} -> {1}'", keyName, valueDisplay);
                                }
                            }
                            else
                            {
                                // With a null valueName, the token name is DeleteTokenPostFix
                                // alone, because concatenating null with a string yields that
                                // string.
                                string delTokenName = valueName + DeleteTokenPostFix;

                                if (KeyValueExists(keyHandle, delTokenName))
                                {
                                    Log.InfoFormat("delete delToken key-value '{0} -> {1}'", keyName, valueDisplay);

                                    try
                                    {
                                        keyHandle.DeleteValue(delTokenName,
                                                              false);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WarnFormat("failed to delete delToken key-value '{0} -> {1}': {2}", keyName, valueDisplay, e.Message);
                                        retried = true;
                                    }

                                    if (!retried && KeyValueExists(keyHandle, delTokenName))
                                    {
                                        Log.WarnFormat("still exists, failed to delete delToken key-value '{0} -> {1}'", keyName, valueDisplay);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("failed to access key {0} for value {1}: {2}", keyName, valueDisplay, e.Message);
                }
            }

            /// <summary>
            /// Rejects a key path that contains either of two fixed fragments, matched
            /// case-insensitively anywhere in the path; both checks run and either one is enough.
            /// For example, RSD_UepMount\Software\Microsoft\Windows Search\Gather contains the
            /// second fragment and is rejected.
            /// </summary>
            private bool IsAllowedRegistryPath(String keyPath)
            {
                bool retVal = true;

                Log.DebugFormat("isAllowedRegistryPath: checking key: '{0}'", keyPath);

                if ((keyPath.IndexOf(@"\VMWare, Inc.\VMWare VDM", StringComparison.OrdinalIgnoreCase)) != -1)
                {
                    retVal = false;
                }

                if ((keyPath.IndexOf(@"\software\microsoft\windows search", StringComparison.OrdinalIgnoreCase)) != -1)
                {
                    retVal = false;
                }

                if (!retVal)
                {
                    Log.DebugFormat("ignoring rule, not-allowed path for registry key: '{0}'", keyPath);
                }

                return retVal;
            }


            /// <summary>
            /// Doing the meta-data processing now
            /// </summary>
            /// <param name="rule"></param>
            private void ProcessFileRule(PackageRevisionRule rule)
            {
                // Types 2, 3 and 4 are all handled alike, and other non-registry types do nothing.
                // Only the user-layer mount point is searched, even though ProcessFileRuleOnLayer
                // accepts any root.
                if (rule.ObjectTypeGet == PrrObjTypeDataFile ||
                    rule.ObjectTypeGet == PrrObjTypeControlFile ||
                    rule.ObjectTypeGet == PrrObjTypeGenericFile)
                {
                    if (rule.OperationTypeGet != PrrOperationDeleteObject)
                    {
                        Log.InfoFormat("processFileRule: Don't know how to do non-delete operation of type {0}", rule.OperationTypeGet);
                        return;
                    }

                    // look for the file on the user-layer only
                    ProcessFileRuleOnLayer(rule, _userLayerMountPoint);
                }
            }


            /// <summary>
            /// Separated to support iterating around the layers for more complex methods
            /// </summary>
            /// <param name="rule"></param>
            /// <param name="mountPoint"></param>
            private void ProcessFileRuleOnLayer(PackageRevisionRule rule, String mountPoint)
            {
                string volumePath = rule.ObjectPathOneGet;
                string winPath = volumePath.Replace('/', '\\');
                string noDrivePath = winPath.Substring(winPath.LastIndexOf(":", StringComparison.Ordinal) + 2); // +2 to skip past the drive spec and backslash

                Log.DebugFormat("Processing remaining noDrivePath '{0}' from winPath '{1}'", noDrivePath, winPath);


                // special handling for kms and ECC CHIP files
                if (CheckSpecialHandlingPath(volumePath))
                {
                    // CheckSpecialHandlingPath receives the original volumePath with forward
                    // slashes, matching how its constants are written. Root and relative path are
                    // joined by plain concatenation, so the mount point is expected to end with a
                    // separator.
                    string deletePaths = mountPoint + noDrivePath;

                    // only remove special files if they are marked with the master DATE
                    FileInfo fileInfo = new FileInfo(deletePaths);
                    // A special file is deleted only when _deleteTokenService recognises its
                    // last-access time as a delete token; otherwise the rule is skipped. The
                    // FileInfo here is created directly, not through _fileInfoService.
                    if (!_deleteTokenService.TimeIsDeleteToken(fileInfo.LastAccessTime))
                    {
                        Log.InfoFormat("skipping delete of special file {0}", deletePaths);
                        return;
                    }

                    Log.InfoFormat("allowing removal of special file delete token '{0}'", winPath);
                }


                // Only the relative path and the directory flag reach the delete step; the rule's
                // second string plays no part for files.
                ProcessDeleteRule (mountPoint, noDrivePath, rule.IsObjectDirOrKey);
            }

            /// <summary>
            /// Process a delete rule.  If it is a directory, push it onto a stack to check for later deletion.
            /// </summary>
            /// <param name="currentPath">Root of the current path</param>
            /// <param name="pathToDelete">Path relative to currentPath to mark for deletion</param>
            /// <param name="isDir">True if it is a directory.</param>
            private void ProcessDeleteRule (string currentPath, string pathToDelete, bool isDir)
            {
                // The root and relative path are joined without a separator, as in
                // ProcessFileRuleOnLayer, and the result is checked against the root before
                // anything is touched.
                string expandedPath = currentPath + pathToDelete;

                Log.DebugFormat("processDeleteDirOrFile: Process {0} and {1} IsDir={2}", currentPath, pathToDelete, isDir);

                // Paths that normalise to somewhere outside the root, such as one containing
                // ..\..\Windows, are logged and skipped.
                if (!IsPathWithinMountPoint(currentPath, expandedPath))
                {
                    Log.WarnFormat("processDeleteDirOrFile: skipping '{0}', it is outside of '{1}'", expandedPath, currentPath);
                    return;
                }

                if (isDir)
                {
                    // Directories are not deleted here, only queued, and only if they exist, so a
                    // missing directory never reaches DeleteDirectory.
                    if (_fileInfoService.DirectoryExists(expandedPath))
                    {
                        _dirsToCheckForRemoval.AddFirst(expandedPath);
                    }
                    else
                    {
                        Log.DebugFormat("processDeleteDirOrFile: dir not present '{0}'", expandedPath);
                    }
                }
                else
                {
                    // attempt delete on incremental-specific file path, this often fails for extended file name entries
                    if (_fileInfoService.FileExists(expandedPath))
                    {
                        Log.DebugFormat("processDeleteDirOrFile: calling delete {0}", expandedPath);

                        try
                        {
                            // Attributes are reset to Normal first so that a read-only or system
                            // file can be deleted. An exception from either call is logged, and
                            // the next rule still runs.
                            _fileInfoService.FileSetAttributes(expandedPath, FileAttributes.Normal);

                            _fileInfoService.FileDelete(expandedPath);

                            Log.InfoFormat("delete file '{0}'", expandedPath);
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("processDeleteDirOrFile: delete of {0} failed with exception {1}", expandedPath, e);
                        }
                    }
                }
            }


            /// <summary>
            /// Normalises both paths with Path.GetFullPath and adds a trailing separator to each,
            /// so the prefix test compares whole path components. For example, root C:\mnt becomes
            /// C:\mnt\, which C:\mnt2\x\ does not start with but C:\mnt\a\ does. The root itself
            /// counts as inside, an empty mount point means the current directory, and any
            /// exception returns false.
            /// </summary>
            private static bool IsPathWithinMountPoint(string mountPoint, string fullPath)
            {
                try
                {
                    string root = Path.GetFullPath(String.IsNullOrEmpty(mountPoint) ? "." : mountPoint);
                    if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    {
                        root += Path.DirectorySeparatorChar;
                    }

                    string target = Path.GetFullPath(fullPath);
                    if (!target.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    {
                        target += Path.DirectorySeparatorChar;
                    }

                    return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }


            // definitions of special files and areas
            [ExcludeFromCodeCoverage]
            private bool CheckSpecialHandlingPath(string pathToDelete)
            {
                // Compares the full rule path, exactly and case-insensitively, against a fixed
                // list of system licensing and driver-store files; only matches need the
                // delete-token time check. The constants use forward slashes and drive C:, so a
                // rule written with backslashes or another drive letter does not match.
                const string vlKmsLic = "C:/Windows/system32/7B296FB0-376B-497e-B012-9C450E1B7327-5P-1.C7483456-A289-439d-8115-601632D005A0";
                if (pathToDelete.Equals(vlKmsLic, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched KMS licences file {0}", pathToDelete);
                    return true;
                }

                const string ownerKmsLic = "C:/Windows/system32/7B296FB0-376B-497e-B012-9C450E1B7327-5P-0.C7483456-A289-439d-8115-601632D005A0";
                if (pathToDelete.Equals(ownerKmsLic, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched KMS licences file {0}", pathToDelete);
                    return true;
                }

                const string driverStoreInf = "C:/Windows/system32/DriverStore/drvindex.dat";
                if (pathToDelete.Equals(driverStoreInf, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched DriverStore file {0}", pathToDelete);
                    return true;
                }

                const string infpub = "C:/Windows/system32/DriverStore/infpub.dat";
                if (pathToDelete.Equals(infpub, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched DriverStore file {0}", pathToDelete);
                    return true;
                }

                const string infstor = "C:/Windows/system32/DriverStore/infstor.dat";
                if (pathToDelete.Equals(infstor, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched DriverStore file {0}", pathToDelete);
                    return true;
                }

                const string infstrng = "C:/Windows/system32/DriverStore/infstrng.dat";
                if (pathToDelete.Equals(infstrng, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched DriverStore file {0}", pathToDelete);
                    return true;
                }

                // This is an exact match as well, so it catches only the path ending in oem
                // itself, not files whose names merely begin with it.
                const string infOem = "C:/Windows/inf/oem";
                if (pathToDelete.Equals(infOem, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched DriverStore file {0}", pathToDelete);
                    return true;
                }

                const string netLicTokens = "C:/Windows/ServiceProfiles/NetworkService/AppData/Roaming/Microsoft/SoftwareProtectionPlatform/tokens.dat";
                if (pathToDelete.Equals(netLicTokens, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched licensing file {0}", pathToDelete);
                    return true;
                }

                const string netLicCache = "C:/Windows/ServiceProfiles/NetworkService/AppData/Roaming/Microsoft/SoftwareProtectionPlatform/Cache/cache.dat";
                if (pathToDelete.Equals(netLicCache, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched licensing file {0}", pathToDelete);
                    return true;
                }

                const string officeLicTokens = "C:/ProgramData/Microsoft/OfficeSoftwareProtectionPlatform/tokens.dat";
                if (pathToDelete.Equals(officeLicTokens, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched office licensing file {0}", pathToDelete);
                    return true;
                }

                const string officeLicCache = "C:/ProgramData/Microsoft/OfficeSoftwareProtectionPlatform/Cache/cache.dat";
                if (pathToDelete.Equals(officeLicCache, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched office licensing file {0}", pathToDelete);
                    return true;
                }

                const string sppsLicTokens = "C:/Windows/system32/spp/store/2.0/tokens.dat";
                if (pathToDelete.Equals(sppsLicTokens, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched office licensing file {0}", pathToDelete);
                    return true;
                }

                const string sppsLicData = "C:/Windows/system32/spp/store/2.0/data.dat";
                if (pathToDelete.Equals(sppsLicData, StringComparison.OrdinalIgnoreCase))
                {
                    Log.InfoFormat("Matched office licensing file {0}", pathToDelete);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Remove the named directory as long as it is empty
            /// </summary>
            /// <param name="dirPath"></param>
            private void DeleteDirectory(String dirPath)
            {
                // Clears the directory's attributes and then deletes it. A non-empty directory
                // makes DirectoryDelete fail, which is expected, because directories are queued
                // whether or not they will end up empty.
                try
                {
                    _fileInfoService.FileSetAttributes(dirPath,
                                                       FileAttributes.Normal);

                    _fileInfoService.DirectoryDelete(dirPath);

                    Log.InfoFormat("delete dir '{0}'", dirPath);
                }
                catch (IOException ie)
                {
                    // The Win32 error is read right after the IOException: code 145 is logged at
                    // debug level as a non-empty directory, and any other code at error level with
                    // its hex value. Every failure is swallowed, so the remaining queued
                    // directories are still tried.
                    int lastError = _nativeMethods.GetLastWin32Error();

                    if (lastError == 145)
                    {
                        Log.DebugFormat("can't delete dir-not-empty '{0}'", dirPath);
                    }
                    else
                    {
                        Log.ErrorFormat("DeleteDirectory {0} failed with an IOException {1} 0x({2:X})", dirPath, ie.Message, lastError);
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("DeleteDirectory {0} failed with exception {1}", dirPath, e);
                }
            }

            #endregion
        }

        /// <summary>
        /// These are fixed folders where the user layer and an app layer are mounted during a
        /// repair; both end with a backslash, and CleanUpRepairMountPoints removes both at the end.
        /// </summary>
        private const string UepMountPoint = @"c:\Program Files\Ralrelia\Etc\uep_mount\";
        private const string AppMountPoint = @"c:\Program Files\Ralrelia\Etc\applayer_mount\";
        /// <summary>
        /// Appended to a key or value name to form the delete-token name that is checked when the
        /// plain name is absent.
        /// </summary>
        private const string DeleteTokenPostFix = "";
        private readonly IUserLayerService _userLayerService;
        private readonly IUserLayerRepairConfigFileService _userLayerRepairConfigFileService;
        private readonly IAdvancedFileService _advancedFile;
        private readonly IPathService _pathService;
        private readonly IPathGenerator _pathGeneratorService;
        private readonly IUserInfoService _userInfoService;
        private readonly IFileService _fileService;
        private readonly IFileInfoService _fileInfoService;
        private readonly IVolumeService _volumeService;
        private readonly ILayerSettingsService _settingsService;
        private readonly IVirtualDiskService _virtualDiskService;
        private readonly IRegistryRoot _registryRoot;
        private readonly IHiveConnector _hiveConnector;
        private readonly IDeleteTokenService _deleteTokenService;
        private readonly INativeMethods _nativeMethods;

        public UserLayerRepairService(IUserLayerService userLayerService, IUserLayerRepairConfigFileService userLayerRepairConfigFileService, IAdvancedFileService advancedFile,
            IPathService pathService, IPathGenerator pathGeneratorService, IUserInfoService userInfoService, IFileService fileService, IFileInfoService fileInfoService,
            IVolumeService volumeService, ILayerSettingsService settingsService, IVirtualDiskService virtualDiskService, IRegistryRoot registryRoot,
            IHiveConnector hiveConnector, IDeleteTokenService deleteTokenService, INativeMethods nativeMethods)
        {
            _userLayerService = userLayerService;
            _userLayerRepairConfigFileService = userLayerRepairConfigFileService;
            _advancedFile = advancedFile;
            _pathService = pathService;
            _pathGeneratorService = pathGeneratorService;
            _userInfoService = userInfoService;
            _fileService = fileService;
            _fileInfoService = fileInfoService;
            _volumeService = volumeService;
            _settingsService = settingsService;
            _virtualDiskService = virtualDiskService;
            _registryRoot = registryRoot;
            _hiveConnector = hiveConnector;
            _deleteTokenService = deleteTokenService;
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// A fresh RuleProcessor is built for each rules file, so each call has its own directory
        /// queue. Exceptions escaping RunRulesFromPackage are logged and rethrown to
        /// RepairUserLayer, which saves them as the user's error.
        /// </summary>
        public void ProcessAppLayerRules(IRequestContext context, UInt64 layerId,
                                         String ruleFilePath, String userLayerMountPoint, String rsdMountPoint)
        {
            RuleProcessor proc = new RuleProcessor(layerId, ruleFilePath, userLayerMountPoint, rsdMountPoint, _registryRoot, _fileService, _fileInfoService, _deleteTokenService, _nativeMethods);
            try
            {
                proc.RunRulesFromPackage(context);
            }
            catch (System.Exception e)
            {
                Log.ErrorFormat("Exception: {0} processing '{1}'", e, ruleFilePath);
                throw;
            }
        }

        /// <summary>
        /// Removes any existing folder first and then creates it, so each mount starts from a newly
        /// created directory.
        /// </summary>
        private void MakeMountPoint(string folderPath)
        {
            RemoveMountPoint(folderPath);
            Log.DebugFormat("Creating mount point '{0}'", folderPath);
            _fileService.CreateDirectory(folderPath);
        }


        /// <summary>
        /// The folder is deleted only if it exists, so calling this for an already removed mount
        /// point does nothing.
        /// </summary>
        private void RemoveMountPoint(string folderPath)
        {
            Log.DebugFormat("Removing mount point '{0}'", folderPath);
            if (_fileInfoService.DirectoryExists(folderPath))
            {
                _fileInfoService.DirectoryDelete(folderPath);
            }
        }


        /// <summary>
        /// Opens the named VHD read-only from the repository's app-layer folder, attaches it
        /// without a drive letter and mounts its layer volume at AppMountPoint. It returns the
        /// mount link path and sets appLayerPath to the VHD path; both are null when the open
        /// fails.
        /// </summary>
        private String MountAppDisk(String filename, out String appLayerPath)
        {
            String appVhdPath = UncPath.Combine (_settingsService.ElasticLayerRepositoryPath, 
                                                 @"Ralrelia\Layers\App\", 
                                                 filename);
            appLayerPath = null;

            String linkPath = null;
            // Stays true until Open returns, so any exception before that point, including one
            // from MakeMountPoint, is logged as a missing file and swallowed. Later exceptions are
            // rethrown after cleanup.
            bool isOpenFailure = true;

            try
            {
                Log.InfoFormat("Trying to open app-layer VHD '{0}'", appVhdPath);
                MakeMountPoint(AppMountPoint);
                using (var holder = _virtualDiskService.Open(appVhdPath, VirtualDiskOpenMode.ReadOnly, false))
                {
                    isOpenFailure = false;
                    Log.InfoFormat("Attaching disk '{0}'", holder.Disk.FilePath);

                    // this is cheap, so avoid the layer state checks
                    VolumeInfo volumeInfo;
                    // The Permanent option keeps the disk attached after holder is disposed at the
                    // end of this block, which is why DismountDisk reopens the file to detach it.
                    using (var transaction = _virtualDiskService.Attach(holder.Disk, VirtualDiskAttachOptions.ReadOnly | VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.Permanent))
                    {
                        volumeInfo = holder.Disk.GetLayerVolume();
                        transaction.Commit();
                    }
                    // appLayerPath is set only after the attach has committed, so the catch block
                    // detaches only a disk that was actually attached.
                    appLayerPath = appVhdPath;
                    Log.InfoFormat("Mounting volume '{0}'", volumeInfo);
                    linkPath = _volumeService.Mount(volumeInfo.Path, AppMountPoint);
                    Log.InfoFormat("Mounted {0} at {1}", volumeInfo.Path, linkPath);
                }
            }
            catch (System.Exception e)
            {
                if (isOpenFailure)
                {
                    Log.ErrorFormat("file not found '{0}'", appVhdPath);
                }
                else 
                {
                    Log.ErrorFormat("Exception while processing {0} at {1}: {2}",
                                    appVhdPath, AppMountPoint, e.Message);
                }

                // Unmounts whatever was mounted and detaches the disk if it was attached;
                // DismountDisk skips null arguments.
                DismountDisk(linkPath, appLayerPath);
                appLayerPath = null;

                if (!isOpenFailure)
                {
                    throw;
                }
            }

            return linkPath;
        }

        // symbolic link to volume info
        private void DismountDisk(String mountPoint, String diskPath,
                                  VirtualDiskOpenMode mode = VirtualDiskOpenMode.ReadOnly)
        {
            // Undoes a mount in two independent steps: unmount the link if one is given, then
            // reopen the VHD in the given mode and detach it. Either argument may be null or empty
            // to skip its step, as RepairUserLayer does for the user-layer volume, which has no
            // disk path.
            Log.DebugFormat("DismountDisk: mountPoint '{0}', diskPath '{1}', mode {2}", mountPoint, diskPath,
                            mode == VirtualDiskOpenMode.ReadOnly ? "read-only" : "read-write");

            if (!String.IsNullOrEmpty (mountPoint))
            {
                Log.InfoFormat("DismountDisk: '{0}'", mountPoint);
                _volumeService.Unmount (mountPoint);
            }

            if (!String.IsNullOrEmpty (diskPath))
            {
                // The disk is opened again only to get the handle that Detach needs.
                using (var holder = _virtualDiskService.Open (diskPath, mode, false))
                {
                    if (holder != null)
                    {
                        _virtualDiskService.Detach (holder.Disk);
                    }
                }
            }
        }

        /// <summary>
        /// Find all potential repair files
        /// </summary>
        /// <param name="context">Request context, used to execute I/O for the user.</param>
        /// <param name="shareInfo">Returns the share info for this user, needed later to identify the error to return to the user.</param>
        /// <returns></returns>
        private List<String> FindRepairConfigFiles(IRequestContext context, out Uni.Core.Contract.GuestServices.ShareInfo shareInfo)
        {
            // The share info is returned even if the search then finds nothing, so a later error
            // can still use its custom failure message.
            shareInfo = _userLayerService.FindShareInfo(context);

            // The search folder is the directory part of the user's layer path pattern. Repair
            // requests are files named UserLayerRepair*.json in that folder, listed with the
            // user's access.
            string folderPath = Path.GetDirectoryName(_pathGeneratorService.BuildUserLayerPathPattern(context.User, shareInfo, false));
            string pattern = Path.Combine(folderPath, "UserLayerRepair*.json");

            Log.InfoFormat("Repair User Layer: user '{0}', search pattern '{1}'", context.User.Name, pattern);

            List<string> fileList = context.AsUser(() => _pathService.FindMatching(pattern));
            return fileList;
        }


        /// <summary>
        /// Reads one repair config as the user and returns its layer revisions as a new list; a
        /// null config gives an empty list, which makes RepairUserLayer stop. Exceptions are logged
        /// and rethrown, so an unreadable file reaches RepairUserLayer's catch and becomes the
        /// user's error.
        /// </summary>
        private List<UserLayerRepairLayerRevisions.UserLayerRepairLayerRevision> ExtractRepairTarget(IRequestContext context, String repairFileName)
        {
            Log.InfoFormat("Repair User Layer: user '{0}', repair config file '{1}'", context.User.Name, repairFileName);

            try
            {
                UserLayerRepairLayerRevisions repairConfig = context.AsUser(() => _userLayerRepairConfigFileService.ReadRepairConfigFile(repairFileName));
                if (repairConfig == null)
                {// don't expect this to happen, checked for existence in caller
                    Log.InfoFormat("did not find repair config file for user '{0}' : '{1}'", context.User.Name, repairFileName);
                    return new List<UserLayerRepairLayerRevisions.UserLayerRepairLayerRevision>();
                }

                return repairConfig.LayerRevisions.ToList();
            }
            catch (System.Exception e)
            {
                Log.ErrorFormat("Exception: {0} processing '{1}'", e, repairFileName);
                throw;
            }
        }

        /// <summary>
        /// Recreates UepMountPoint and mounts the user-layer volume there. The path returned by
        /// _volumeService.Mount is the root that later file rules resolve against.
        /// </summary>
        private String MountUepVolume(string volumePath)
        {
            Log.InfoFormat("Mounting user layer '{0}' at '{1}'", volumePath, UepMountPoint);
            MakeMountPoint(UepMountPoint);
            return _volumeService.Mount(volumePath, UepMountPoint);
        }

        private void CleanUpRepairMountPoints()
        {
            RemoveMountPoint(UepMountPoint);
            RemoveMountPoint(AppMountPoint);
        }

        /// <summary>
        /// Returns false only when no repair files exist. Once any file is found it returns true,
        /// even if the repair then fails and an error is saved. Each config file is deleted only
        /// after all its revisions are processed, so a file left by an early stop is found again on
        /// a later call.
        /// </summary>
        public bool RepairUserLayer(string volumePath, IRequestContext context)
        {
            bool hasHiveToUnload = false;
            String appDiskLinkPath = null;
            String appDiskPath = null;
            String uepMountPath = null;
            bool repairFilesFound = false;

            Uni.Core.Contract.GuestServices.ShareInfo shareInfo = null;
            
            try
            {
                List<String> settlementRepairFileNames = FindRepairConfigFiles(context, out shareInfo);
                // Returning here happens before anything is mounted or loaded, so no cleanup is
                // needed.
                if (!settlementRepairFileNames.Any())
                {// nothing to do
                    Log.InfoFormat("Repair User Layer: no layer revisions configured for repair");
                    return false;
                }

                repairFilesFound = true;

                foreach (var thisFile in settlementRepairFileNames)
                {
                    List<UserLayerRepairLayerRevisions.UserLayerRepairLayerRevision> repairRevisions = ExtractRepairTarget(context, thisFile);

                    // An empty or unreadable revision list ends the whole loop, leaving this file
                    // and all later ones in place and unprocessed.
                    if (repairRevisions.Count == 0)
                    {
                        Log.WarnFormat("Repair User Layer: unable to find or process '{0}' - stopping repair", thisFile);
                        break;
                    }
                    Log.InfoFormat("found config file, 'repairing' {0} app layers from the user layer", repairRevisions.Count);

                    // mount up the user layer
                    if (uepMountPath == null)
                    {
                        // The user layer is mounted for the first file that has revisions and
                        // reused for every later file.
                        uepMountPath = MountUepVolume(volumePath);

                        // find the RSD hive
                        string ralreliaHive = Path.Combine(uepMountPath, @"Program Files\Ralrelia\Etc", "PUEPTemplate.hive");
                        // Without the hive, null is passed as the RSD mount point, so registry
                        // rules are skipped while file rules still run.
                        if (_fileInfoService.FileExists(ralreliaHive))
                        {
                            _hiveConnector.LoadHive(ralreliaHive, "RSD_UepMount", RegistryHive.LocalMachine);

                            hasHiveToUnload = true;
                        }
                        else
                        {
                            Log.WarnFormat("no RSD hive found at {0} - continuing", ralreliaHive);
                        }
                    }

                    // iterate around the apps in the settlement file
                    foreach (var repairApp in repairRevisions)
                    {
                        // ruleFilePath: build the inside of the UEP from the layer id
                        String ruleName          = String.Format("P{0}.R{1}.vhd", repairApp.Id, repairApp.Revision);
                        // For example, Id 255 and Revision 3 give the disk name P255.R3.vhd, the
                        // repository file package_app_rules_255_3 in decimal, and the image and
                        // app-layer file package_app_rules_FF in hex, without the revision.
                        Log.InfoFormat("Processing app '{0}', id {1}, revision {2}, diskname '{3}'", repairApp.Name, repairApp.Id, repairApp.Revision, ruleName);

                        // sequence 1: check for actual host path for the rule file associated with this package
                        String repairPath        = UncPath.Combine(_settingsService.ElasticLayerRepositoryPath, @"ralrelia\layers\app\packageapprules", 
                                                                   String.Format("package_app_rules_{0}_{1}", repairApp.Id, repairApp.Revision));
                        // sequence 2: use the path known from the image build
                        String imageRepairPath = String.Format(@"c:\program files\ralrelia\uniservice\package_app_rules_{0:X}", repairApp.Id);

                        // Three sources are tried in order: the repository file, checked with the
                        // user's access; the image file, checked with the service's own access;
                        // and finally the rules file inside the mounted app-layer disk.
                        if (context.AsUser(() => _fileInfoService.FileExists(repairPath)))
                        {
                            // we have actual 'host' path of the VHD, just pass it in and deal later
                            Log.InfoFormat("Found " + repairPath);
                            ProcessAppLayerRules(context, repairApp.Id, repairPath, uepMountPath, hasHiveToUnload ? "RSD_UepMount" : null);
                        }
                        else if (_fileInfoService.FileExists(imageRepairPath))
                        {
                            // we have actual 'host' path of the VHD, just pass it in and deal later
                            Log.InfoFormat("Found " + imageRepairPath + " on the image");
                            ProcessAppLayerRules(context, repairApp.Id, imageRepairPath, uepMountPath, hasHiveToUnload ? "RSD_UepMount" : null);
                        }
                        else
                        {
                            // MountAppDisk returns the mount link, stored in appDiskPath, and
                            // outputs the VHD path into appDiskLinkPath; DismountDisk takes them
                            // in that same order.
                            appDiskPath = MountAppDisk(ruleName, out appDiskLinkPath);
                            if (appDiskPath != null)
                            {
                                Log.InfoFormat("Mounted '{0}' successfully at '{1}'", ruleName, appDiskPath);
                                // The mount link is joined to the relative path with no separator,
                                // so it is expected to end with one.
                                String appRepairPath = String.Format(@"{0}program files\ralrelia\uniservice\package_app_rules_{1:X}", appDiskPath, repairApp.Id);
                                if (_fileInfoService.FileExists(appRepairPath))
                                {
                                    Log.InfoFormat("Found " + appRepairPath + " on the app-layer");

                                    // anotherv technique is to copy it to the mount point folder as other file will be under user-layer mount point
                                    // Just pass the mounted app path
                                    ProcessAppLayerRules(context, repairApp.Id, appRepairPath, uepMountPath, hasHiveToUnload ? "RSD_UepMount" : null);
                                }
                                else
                                {
                                    Log.ErrorFormat("Failed to find package_app_rules file - continuing");
                                }
                            }
                            else
                            {
                                Log.ErrorFormat("Failed to find app-layer '" + ruleName + "' - continuing");
                            }
                            // Dismounts after each revision whether or not the disk mounted, then
                            // clears both paths so the catch block cannot dismount the same disk
                            // again.
                            DismountDisk(appDiskPath, appDiskLinkPath);
                            appDiskLinkPath = null;
                            appDiskPath = null;
                        }
                    }

                    // The config file is removed with the user's access. Reaching this point means
                    // every revision in the file was processed without an exception escaping.
                    context.AsUser(() =>
                    {
                        _userLayerRepairConfigFileService.RemoveRepairConfigFile(thisFile);
                        return true; // irrelevant return value to satisfy AsUser
                    });
                }

            }
            catch (Exception e)
            {
                // An app disk left mounted by the failing revision is released before the error is
                // stored. SaveUserError receives the share info found earlier, or null if the
                // failure came before it was found.
                Log.WarnFormat("Caught exception trying to repair user layer {0}", e);
                // nuke these before generating the error
                DismountDisk(appDiskPath, appDiskLinkPath);
                SaveUserError(context.User, shareInfo, e);
            }

            // unmount as necessary

            if (hasHiveToUnload)
            {
                // Cleanup runs after success or after a caught failure. The hive is unloaded
                // before the volume that holds its file is unmounted, and then both mount folders
                // are removed.
                _hiveConnector.UnloadHive("RSD_UepMount", RegistryHive.LocalMachine);
            }

            DismountDisk(uepMountPath, null);

            CleanUpRepairMountPoints();

            return repairFilesFound;
        }


        /// <summary>
        /// Stores the failure as the user's logon error only if none is set yet, so an earlier
        /// error is kept. The share's custom repair failure message is used when present, otherwise
        /// the resource id ULayerUserLayerRepairFailureMessage.
        /// </summary>
        private void SaveUserError(IWindowsId windowsId, ShareInfo shareInfo, System.Exception e)
        {
            IUserData userData = _userInfoService.Get(windowsId);
            if (userData.LogonError == null)
            {
                ApplicationErrorException ex = CreateUserLayerException<UserLayerRepairCategory>(shareInfo == null ? null : shareInfo.UserLayerRepairFailureMessage,
                                                                                               "ULayerUserLayerRepairFailureMessage", e);

                ApplicationError error = ex.GetError();
                userData.LogonError = error;
            }
        }

        /// <summary>
        /// Always creates a GenericFailure error of category T. Its MessageResourceId is the
        /// default resource id when there is no custom text; otherwise it is the custom text
        /// wrapped by FormattableResource under the argument name Arg0.
        /// </summary>
        private GlobalizedErrorException<T> CreateUserLayerException<T>(String customMessage, String defaultResourceId, System.Exception innerException)
            where T : Uni.Core.Contract.Results.UserLayerErrorCategory, new()
        {
            ErrorMessageId unexpected = ErrorMessageId.GenericFailure;
            T category = new T();
            category.MessageResourceId = customMessage == null ? defaultResourceId : new FormattableResource("Arg0", customMessage).ToString();

            return GlobalizedErrorException.Create(unexpected, category, innerException);
        }

    }
}
