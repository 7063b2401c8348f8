/*
 * Renumbers system-image OEM driver files whose oem numbers clash with different content in a user
 * layer, then updates registry references to the renumbered files. ProcessUserLayerOemFiles mounts
 * the user layer volume and, on first use, runs a one-time registry scan of the layer's hive. One
 * gatherer records the layer's oem files and then the image's, and resolves the conflicts between
 * them. OemFileMover copies the renumbered image files, and OemRegistryUpdater updates each key in
 * KeysToScan for them. Any exception is logged and swallowed, so a failure never reaches the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
	[SupportedOsTypes(
		OSType.WindowsWorkstation6164Standard,
		OSType.WindowsWorkstation6164Enterprise,
		OSType.WindowsWorkstation10164Enterprise,
		OSType.WindowsServer2012x64Foundation,
		OSType.WindowsServer2012x64Standard,
		OSType.WindowsServer2012x64Datacenter)]
	[SupportedLayeringModes(ElasticLayerMode.RawPhysicalDevice)]
	public class OemDriverConflictService : IOemDriverConflictService
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		/// <summary>
		/// Each of these keys is passed in turn to UpdateKey, but only when at least one image file
		/// was renumbered.
		/// </summary>
		public static readonly string[] KeysToScan =
		{
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\PnpLockdownFiles",
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\PnpResources",
			@"SYSTEM\ControlSet001\Control\Class",
			@"SYSTEM\ControlSet001\Services",
			@"SYSTEM\DriverDatabase",
			@"DRIVERS"
		};

		public static readonly string KeyToScanAfterUpgrade = @"RSD_UepMount\Registry\Machine\SYSTEM\ControlSet001\Services";

		/// <summary>
		/// Both roots end with a backslash. OemFileMover builds catalog paths by plain
		/// concatenation, so a root without the trailing separator would give a malformed path.
		/// </summary>
		public const string ImageRootPath = "c:\\";
		public const string UepMountPoint = @"c:\Program Files\Ralrelia\Etc\uep_mount\";
		/// <summary>
		/// Negative ids keep these two sources apart from real package ids, which GetPackageName
		/// prints as hex. UserLayerPackageId entries are dropped during resolution, so only
		/// ImagePackageId entries ever get new numbers.
		/// </summary>
		public const int UserLayerPackageId = -1;
		public const int ImagePackageId = -2;

		private readonly ILayerSettingsService _layerSettingsService;
		private readonly IOemFileGathererFactory _oemFileGathererFactory;
		private readonly IOemFileMover _oemFileMover;
		private readonly IOemRegistryUpdater _oemRegistryUpdater;
		private readonly IUserLayerMetadataService _userLayerMetadataService;
		private readonly IUserLayerPreFileSystemMountService _userLayerPreFileSystemMountService;

		public OemDriverConflictService(
			ILayerSettingsService layerSettingsService,
			IOemFileGathererFactory oemFileGathererFactory,
			IOemFileMover oemFileMover,
			IOemRegistryUpdater oemRegistryUpdater,
			IUserLayerMetadataService userLayerMetadataService,
			IUserLayerPreFileSystemMountService userLayerPreFileSystemMountService
		)
		{
			_layerSettingsService = layerSettingsService;
			_oemFileGathererFactory = oemFileGathererFactory;
			_oemFileMover = oemFileMover;
			_oemRegistryUpdater = oemRegistryUpdater;
			_userLayerMetadataService = userLayerMetadataService;
			_userLayerPreFileSystemMountService = userLayerPreFileSystemMountService;
		}

		public void ProcessUserLayerOemFiles(string volumePath)
		{
			if (_layerSettingsService.OemDriverConflictServiceDisabled)
			{
				Log.Info("OemDriverConflictService disabled. Exiting.");
				return;
			}

			try
			{
				var metadata = _userLayerMetadataService.Get(volumePath);
				// The gatherer keeps its state across GatherFiles calls. One instance must
				// therefore serve both roots, and it is released when this scope ends.
				using (var gathererHolder = _oemFileGathererFactory.ScopeResultOf(x => x.Create()))
				{
					IReadOnlyDictionary<int, OemFileInfo> collection;
					List<OemFileInfo> files2Boot;
					using (_userLayerPreFileSystemMountService.MountUepVolume(volumePath))
					{
						// Null metadata counts as not yet scanned. The flag is written only after
						// the scan returns, so a scan that throws is tried again on the next call.
						if (!(metadata?.OemDriversScanned ?? false))
						{
							ScanRsdHiveAfterUpgrade();
							_userLayerMetadataService.Update(volumePath,
								d => { d.OemDriversScanned = true; });
						}

						// The user layer must be gathered first, while its volume is still
						// mounted. On a number clash the file seen later is the one queued for
						// renumbering, and this order leaves the layer's own numbers in place.
						gathererHolder.Value.GatherFiles(UepMountPoint, UserLayerPackageId);
					}
					gathererHolder.Value.GatherFiles(ImageRootPath, ImagePackageId);

					// Example: the layer has oem5 with hash A and the image has oem5 with hash B.
					// The image entry is queued, receives the lowest free number (say 0) and
					// becomes CopyToBoot with NewNumber 0.
					collection = gathererHolder.Value.ResolveUnclaimedDrivers();
					// Source and target roots are the same, so image files are copied to their new
					// numbers inside the same c:\Windows tree.
					_oemFileMover.MoveOemFiles(ImageRootPath, ImageRootPath, collection
						.Where(x => x.Value.PackageId == ImagePackageId &&
						       x.Value.State == OemFileInfo.OemFileInfoState.CopyToBoot).Select(x => x.Value),
						collection);

					// Only resolution sets CopyToBoot, and it skips user-layer entries, so this
					// list holds renumbered image files only.
					files2Boot = collection.Where(x => x.Value.State == OemFileInfo.OemFileInfoState.CopyToBoot)
						.Select(x => x.Value)
						.ToList();

					UpdateKeys(files2Boot);
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("Caught exception: '{0}' trying to process OEM drivers.", ex);
			}
		}

		private void ScanRsdHiveAfterUpgrade()
		{
			using (_userLayerPreFileSystemMountService.LoadUepHive())
			{
				_oemRegistryUpdater.ScanKeyAfterUpgrade(KeyToScanAfterUpgrade);
			}
		}

		private void UpdateKeys(List<OemFileInfo> files2Boot)
		{
			if (files2Boot.Count == 0)
			{
				return;
			}

			foreach (var key in KeysToScan)
			{
				_oemRegistryUpdater.UpdateKey(key, files2Boot);
			}
		}
	}
}
