/*
 * Collects oem<N>.inf driver files from one or more roots into a map keyed by oem number. It
 * detects clashes both by number and by content hash, and queues the entries that must be
 * renumbered. GatherFiles is called once per root on the same instance, and order matters: a
 * number already recorded keeps its entry unless the incoming file's content already exists under
 * another number. ResolveUnclaimedDrivers then drains the queue, drops user-layer entries and
 * gives each remaining entry the lowest free number. Nothing is ever cleared, so one instance
 * serves a single run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
	public class OemFileGatherer : IOemFileGatherer
	{
		private static readonly ILog Log =
			LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public const string OemInfPath = @"Windows\inf\";
		public const string OemCatPath = @"Windows\system32\catroot\{f750e6c3-38ee-11d1-85e5-00c04fc295ee}\";

		/// <summary>
		/// This caps recorded plus queued files. It also bounds FindUnusedNumber to 0 through 999,
		/// the same range the one-to-three-digit regex below can produce.
		/// </summary>
		public const int MaxOemFiles = 1000;
		private readonly IFileService _fileService;
		/// <summary>
		/// Holds entries waiting for a new number; both places that enqueue set NeedToDecide first.
		/// </summary>
		private readonly Queue<OemFileInfo> _holder = new Queue<OemFileInfo>();
		private readonly IHashAlgorithm _hashAlgorithm;
		private readonly Regex _oemMatchRegex = new Regex(@"^oem(\d{1,3})\.inf$", RegexOptions.IgnoreCase);

		private readonly Dictionary<int, OemFileInfo>
			_collection = new Dictionary<int, OemFileInfo>();

		public OemFileGatherer(IFileService fileService, IHashAlgorithm hashAlgorithm)
		{
			_fileService = fileService;
			_hashAlgorithm = hashAlgorithm;
		}

		public void GatherFiles(string rootPath, int packageId)
		{
			var targetInfDirectory = Path.Combine(rootPath, OemInfPath);
			// A root with no inf directory contributes nothing and is not treated as an error.
			if (!_fileService.DirectoryExists(targetInfDirectory))
			{
				return;
			}

			var oemCatDirectory = Path.Combine(rootPath, OemCatPath);

			var packageName = GetPackageName(packageId);

			foreach (var infFile in _fileService.DirectoryInfoGetFiles(targetInfDirectory, "oem*.inf", SearchOption.TopDirectoryOnly)
			)
			{
				// The count is checked before each file and spans all roots. Once 1000 entries are
				// held, the current root stops and later roots add nothing.
				if (_collection.Count + _holder.Count >= MaxOemFiles)
				{
					Log.ErrorFormat(
						"Exceeded maximum number of oem files - stopping processing of more oem files - {0}.",
						packageName);
					return;
				}

				// A name like oem12.inf matches. The wildcard can also return names like
				// oem1234.inf or oemfoo.inf, and those are logged and skipped.
				var match = _oemMatchRegex.Match(infFile.Name);
				if (!match.Success)
				{
					Log.InfoFormat("{0} skipping filename:{1}", packageName, infFile.Name);
					continue;
				}

				var oemNumber = int.Parse(match.Groups[1].Value);
				var hash = GetHash(infFile);

				Log.DebugFormat("Found oem directory entry:{0}  {1}  number:{2}  Hash:{3}", infFile.Name, packageName,
					oemNumber, GetHashStr(hash));

				var pnfFileExists = CheckForCompanionFile(Path.Combine(infFile.DirectoryName ?? "",
					$@"oem{oemNumber}.pnf"),
					packageName);
				var catFileExists = CheckForCompanionFile(Path.Combine(oemCatDirectory,
					$@"oem{oemNumber}.cat"),
					packageName);

				// Three lookups drive the branches below: the entry already holding this number,
				// any entry with identical content under any number, and a queued entry with this
				// same number and content.
				_collection.TryGetValue(oemNumber, out var collectionEntry);
				var collectionHashEntry = _collection.FirstOrDefault(x => x.Value.Hash.SequenceEqual(hash)).Value;
				var holderEntry = (_holder.FirstOrDefault(
					x => x.Number == oemNumber && x.Hash.SequenceEqual(hash)));

				if (collectionEntry != null)
				{
					if (collectionHashEntry == null)
					{
						// This number is held by different content, and no recorded entry shares
						// this file's content. The file is queued for renumbering unless an
						// identical one is already queued.
						if (holderEntry != null)
						{
							Log.DebugFormat(
								"Duplicate oem{0}  {1} pathname:{2}   is a duplicate oem# - with different content... we've already saved {3} to figure out later - no reason to remember this oem file",
								oemNumber, packageName, infFile.Name, oemNumber);
						}
						else
						{
							_holder.Enqueue(new OemFileInfo(OemFileInfo.OemFileInfoState.NeedToDecide,
								oemNumber, hash, packageId, pnfFileExists: pnfFileExists, catFileExists: catFileExists));
							Log.DebugFormat(
								"Duplicate oem{0}  {1} pathname:{2}   is a duplicate oem# - with different content... saving oem{3} to figure out later",
								oemNumber, packageName, infFile.Name, oemNumber);
						}
					}
					else if (collectionHashEntry.Number == oemNumber)
					{
						Log.DebugFormat(
							"Oem{0} {1} pathname:{2}  has identical content (Hash={3})  to a different layer AND matching oem#'s - forgetting about this oem file",
							oemNumber, packageName, infFile.Name, GetHashStr(hash));
					}
					else
					{
						MoveCollectionOemNumberToHolder(oemNumber);
						_collection[oemNumber] = new OemFileInfo(OemFileInfo.OemFileInfoState.ReservedOemNumber,
							oemNumber, hash, packageId, pnfFileExists: pnfFileExists, catFileExists: catFileExists);
						Log.DebugFormat(
							"Oem{0} {1} pathname:{2} has identical content (Hash={3}) to a different layer and the oem#'s do not match (original layer oem{4}) - reserving oem{5}",
							oemNumber, packageName, infFile.Name, GetHashStr(hash), collectionHashEntry.Number,
							oemNumber);
					}
				}
				else if (collectionHashEntry == null)
				{
					_collection[oemNumber] = new OemFileInfo(OemFileInfo.OemFileInfoState.DoNothing, oemNumber, hash,
						packageId, pnfFileExists: pnfFileExists, catFileExists: catFileExists);
					Log.DebugFormat(
						"Oem{0} {1} pathname:{2} is unique and this oem number is unused - remembering to do nothing with this oem file",
						oemNumber, packageName, infFile.Name);
				}
				else
				{
					MoveCollectionOemNumberToHolder(oemNumber);
					_collection[oemNumber] = new OemFileInfo(OemFileInfo.OemFileInfoState.ReservedOemNumber,
						oemNumber, hash, packageId, pnfFileExists: pnfFileExists, catFileExists: catFileExists);

					Log.DebugFormat(
						"Oem{0}  {1} pathname:{2}  has identical content (Hash={3}) to a different layer and the oem#'s do not match (original layer oem{4}) - reserving oem{5}",
						oemNumber, packageName, infFile.Name, GetHashStr(hash), collectionHashEntry.Number, oemNumber);
				}
			}
		}

		public IReadOnlyDictionary<int, OemFileInfo> ResolveUnclaimedDrivers()
		{
			while (_holder.Count > 0)
			{
				var item = _holder.Dequeue();

				// Queued user-layer entries are discarded, so the layer keeps its numbers and only
				// image files get renumbered.
				if (item.PackageId == OemDriverConflictService.UserLayerPackageId)
				{
					continue;
				}

				if (item.State == OemFileInfo.OemFileInfoState.NeedToDecide)
				{
					// Each assignment goes into _collection before the next search, so two queued
					// entries never receive the same number.
					var newNumber = FindUnusedNumber(_collection);
					item.NewNumber = newNumber;
					item.State = OemFileInfo.OemFileInfoState.CopyToBoot;
					_collection[newNumber] = item;

					Log.InfoFormat("Resolved {0} oem{1} as oem{2}", GetPackageName(item.PackageId), item.Number,
						newNumber);
				}
				else
				{
					throw new InvalidOperationException(string.Format("Attempted to resolve {0} oem file state {1} found unexpected state",
						GetPackageName(item.PackageId), item.State));
				}
			}

			return _collection;
		}

		private bool CheckForCompanionFile(string path, string packageName)
		{
			var returnVal = _fileService.FileExistsAndCanRead(path);
			Log.DebugFormat("Companion oem file {0} (from {1}) exists: {2}", path, packageName, returnVal);
			return returnVal;
		}

		private byte[] GetHash(FileInfo infFile)
		{
			using (var stream = infFile.OpenRead())
			{
				return _hashAlgorithm.ComputeHash(stream);
			}
		}

		private void MoveCollectionOemNumberToHolder(int oemNumber)
		{
			// There is nothing to evict when the number is free.
			if (!_collection.TryGetValue(oemNumber, out var collectionEntry))
			{
				return;
			}

			// The evicted entry is only queued here; the caller overwrites its slot immediately
			// afterwards.
			collectionEntry.State = OemFileInfo.OemFileInfoState.NeedToDecide;
			_holder.Enqueue(collectionEntry);
		}

		private static string GetPackageName(int packageId)
		{
			switch (packageId)
			{
				case OemDriverConflictService.ImagePackageId:
					return "System image";
				case OemDriverConflictService.UserLayerPackageId:
					return "User layer";
				default:
					return $"packageId:0x{packageId:X}";
			}
		}

		private static int FindUnusedNumber(IReadOnlyDictionary<int, OemFileInfo> collection)
		{
			// Casting to int? makes an exhausted range yield null, which falls back to
			// MaxOemFiles. Example: with keys 0, 1 and 3 present, the result is 2.
			return Enumerable.Range(0, MaxOemFiles)
				.Where(i => !collection.ContainsKey(i)).Cast<int?>().FirstOrDefault() ?? MaxOemFiles;
		}

		private static string GetHashStr(byte[] hash)
		{
			// Produces uppercase hex, two characters per byte, and is used only in log messages.
			return hash.Aggregate(new StringBuilder(hash.Length * 2),
					(sb, b) => sb.AppendFormat("{0:X2}", b))
				.ToString()
				;
		}
	}
}
