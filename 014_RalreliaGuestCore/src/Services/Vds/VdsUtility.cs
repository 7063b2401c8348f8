/*
 * Wraps a VDS service to find volumes and disks by path, name or label, to poll long-running VDS
 * operations, to collect VDS notifications, and to take volumes and disks offline in a way that
 * can be undone. Lookups walk every software provider's packs, and device paths are compared by
 * the part after a \\.\ or \\?\ prefix. Asynchronous VDS calls are polled through MonitorVds,
 * which SmartShrink and the generic overload build on. Notifications reach a Sink registered with
 * Advise, and GatherEvents buffers them in a BlockingCollection that Attach and the OfflineDisk
 * undo action consume. OfflineVolume and OfflineDisk record what they changed so that the returned
 * stack or disposable can put it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Com;
using Ralrelia.Guest.Core.Services.Disks;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Structs;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Services.Vds
{
  public class VdsUtility : IVdsUtility
  {
    /// <summary>
    /// SmartShrink catches a COMException with this HRESULT to retry with a smaller request;
    /// unchecked lets the high-bit value be stored as an int.
    /// </summary>
    public const int TooBigHresult = unchecked((int)0x80042574);
    /// <summary>
    /// 25 * 1024 * 1024 = 26,214,400 bytes; SmartShrink lowers each retry by this amount and gives
    /// up once the request is no longer above it.
    /// </summary>
    public const ulong SmartShrinkExpectationReduction = 25 * 1024 * 1024;

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
    /// <summary>
    /// Requires \\.\ or \\?\ followed by at least one character and captures the rest as "name",
    /// e.g. \\?\PhysicalDrive1 gives PhysicalDrive1 and \\?\GLOBALROOT\Device\X gives
    /// GLOBALROOT\Device\X.
    /// </summary>
    private static readonly Regex DevicePathPattern = new Regex(@"^\\\\(\.|\?)\\(?<name>.+)");

    private readonly Lazy<IVdsService> _vds;
    private readonly ITaskUtil _taskUtil;
    private readonly IExecutionService _executionService;
    private readonly INtObjectManager _ntObjectManager;
    private readonly Lazy<VdsVdProvider> _vdProvider;
    private readonly IOverlappedFileFactory _fileFactory;
    private readonly IVirtualDiskService _virtualDiskService;

    public VdsUtility(Task<IVdsService> vds, ITaskUtil taskUtil, IExecutionService executionService, IMarshal marshal, IOverlappedFileFactory fileFactory, IVirtualDiskService virtualDiskService, INtObjectManager ntObjectManager)
    {
      // The constructor does not wait for the service task; the first read of Service blocks on it
      // once and caches the result.
      _vds = new Lazy<IVdsService>(() => vds.GetAwaiter().GetResult());
      _taskUtil = taskUtil;
      _executionService = executionService;
      _fileFactory = fileFactory;
      _virtualDiskService = virtualDiskService;
      _ntObjectManager = ntObjectManager;
      // Takes the first virtual disk provider and sets its COM proxy to Delegate impersonation;
      // First throws if VDS reports no such provider.
      _vdProvider = new Lazy<VdsVdProvider>(() =>
          ComExtensions.SetComProxyImpersonationLevel(marshal, Service.QueryProviders(ProviderType.Virtualdisk).Cast<VdsVdProvider>().First(), RpcImpersonationLevel.Delegate));
    }

    public IVdsService Service => _vds.Value;
    public VdsSwProvider BasicProvider => GetSoftwareProvider(Constants.BasicProviderId);
    public VdsSwProvider DynamicProvider => GetSoftwareProvider(Constants.DynamicProviderId);
    public VdsVdProvider VirtualDiskProvider => _vdProvider.Value;
    /// <summary>
    /// Providers are queried again on every access, not cached.
    /// </summary>
    public virtual IEnumerable<VdsSwProvider> SoftwareProviders => Service.QueryProviders(ProviderType.Software).Cast<VdsSwProvider>();

    /// <summary>
    /// First throws when no software provider has the given id.
    /// </summary>
    public virtual VdsSwProvider GetSoftwareProvider(Guid id) => SoftwareProviders.First(p => p.GetProperties().Id == id);

    public DriveLetterProperties[] QueryDriveLetters()
    {
      // One slot per drive letter, filled starting from 'A'.
      var drives = new DriveLetterProperties[26];
      Service.QueryDriveLetters('A', drives.Length, drives);
      return drives;
    }

    /// <summary>
    /// Flattens providers into packs and packs into volumes; the provider travels in the anonymous
    /// pair but only the volume is kept.
    /// </summary>
    public virtual IEnumerable<VdsVolume> EnumerateVolumes() => SoftwareProviders.SelectMany(provider => provider.QueryPacks(), (provider, pack) => new
    {
      provider,
      pack
    }).SelectMany(a => a.pack.QueryVolumes(), (a, volume) => volume);

    public virtual IEnumerable<VdsVolume> EnumerateVolumes(IVdsDisk disk)
    {
      // A raw disk has no pack to ask, so it yields no volumes.
      if (disk.GetProperties().PartitionStyle != PartitionStyle.Raw)
      {
        return disk.GetPack().QueryVolumes();
      }

      return Enumerable.Empty<VdsVolume>();
    }

    /// <summary>
    /// Unallocated disks come first, followed by the disks that belong to packs of each software
    /// provider.
    /// </summary>
    public virtual IEnumerable<VdsDisk> EnumerateDisks() => Service.QueryUnallocatedDisks().Concat
    (
        SoftwareProviders
          .SelectMany(provider => provider.QueryPacks(), (provider, pack) => new
          {
            provider,
            pack
          })
          .SelectMany(a => a.pack.QueryDisks(), (a, disk) => disk)
    );

    public VdsVolume GetVolume(string path) => TryGetVolume(path) ?? throw CreateItemNotFoundException("Volume", path);

    public VdsVolume TryGetVolume(string path)
    {
      if (string.IsNullOrWhiteSpace(path))
      {
        return null;
      }

      var devicePath = path;
      // A path not already under GLOBALROOT is resolved through the NT object manager and rebuilt
      // as \\?\GLOBALROOT plus the link target, or the object's own path when it is not a link, so
      // it can be compared with VDS volume names.
      if (!path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase))
      {
        // A path such as "C:\" becomes "\\?\C:\" and is then trimmed to "\\?\C:" before lookup; a
        // path that already starts with a backslash is used unchanged.
        var objPath = path.StartsWith(@"\", StringComparison.Ordinal) ? path : $@"\\?\{path}";
        var objInfo = _ntObjectManager.TryGetObjectInfo(objPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (objInfo == null)
        {
          return null;
        }
        devicePath = @"\\?\GLOBALROOT" + (objInfo.LinkTarget ?? objInfo.FullPath);
      }

      // Case-insensitive match on the VDS volume name; null when no volume matches.
      return EnumerateVolumes().FirstOrDefault(v => v.GetProperties().Name.Equals(devicePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only online volumes count; SingleOrDefault throws if two of them share the label, and no
    /// match raises the item-not-found error.
    /// </summary>
    public VdsVolume GetVolumeByLabel(string label) => EnumerateVolumes().SingleOrDefault(v =>
      v.GetProperties().Status == VolumeStatus.Online && string.Equals(v.GetFileSystemProperties().Label, label, StringComparison.OrdinalIgnoreCase))
      ?? throw CreateItemNotFoundException("Volume", label);

    /// <summary>
    /// Both the given path and each disk name are reduced to the part after the device prefix
    /// before they are compared.
    /// </summary>
    public VdsDisk GetDiskByDevicePath(string path) => GetByDevicePath("Disk", path, EnumerateDisks(), d => d.GetProperties().Name, true);

    /// <summary>
    /// The given name is compared as is against each disk name after its prefix has been stripped.
    /// </summary>
    public VdsDisk GetDiskByDeviceName(string name) => GetByDeviceName("Disk", name, EnumerateDisks(), d => d.GetProperties().Name);

    public bool IsDevicePath(string path) => DeviceNameFromPath(path) != null;

    public virtual Task MonitorVds(Task vdsTask, CancellationToken ct, IProgress<uint> progress, TimeSpan? pollInterval = null)
    {
      // Only a task whose AsyncState holds the IVdsAsync object can be polled and cancelled.
      if (!(vdsTask.AsyncState is IVdsAsync vdsAsync))
      {
        throw new ArgumentException("The given task was not created by a VDS method", nameof(vdsTask));
      }

      var interval = pollInterval ?? TimeSpan.FromMilliseconds(500);
      return _taskUtil.Run(async () =>
      {
        try
        {
          // Each poll reports the percent status to progress and returns the in-progress code;
          // polling repeats every interval, 500 ms by default, until that code differs from
          // 0x80042409.
          await _executionService.Repeat(() =>
          {
            var status = vdsAsync.QueryStatus(out var inProgress);
            progress?.Report(status);
            return Task.FromResult(inProgress);
          }).Until(r => r != unchecked((int)0x80042409)).Every(interval).CanceledBy(ct).Execute();
        }
        catch (OperationCanceledException)
        {
          // Cancelling the token cancels the VDS operation itself; vdsTask is still awaited below,
          // so its result or fault reaches the caller.
          vdsAsync.Cancel();
        }

        await vdsTask;
      });
    }

    public virtual async Task<T> MonitorVds<T>(Task<T> vdsTask, CancellationToken ct, IProgress<uint> progress, TimeSpan? pollInterval = null)
    {
      // The non-generic overload does the polling and cancellation; the second await only unwraps
      // the value.
      await MonitorVds((Task)vdsTask, ct, progress, pollInterval);
      return await vdsTask;
    }

    /// <summary>
    ///  Shrinks an online volume, iteratively reducing the requested amount if there is not enough space to fulfill the whole request.
    /// </summary>
    /// <param name="volume">The volume to shrink</param>
    /// <param name="ct">By cancelling this token, the operation can be cancelled</param>
    /// <param name="progress">Progress will be reported through this object</param>
    public async Task<ulong> SmartShrink(IVdsVolumeShrink volume, CancellationToken ct, IProgress<uint> progress)
    {
      // VDS volume shrink implementation evacuates the movable and nonmovable (for some volumes) clusters
      // toward the end of the volume to make the space for shrinking. There is no way of specifying the size of the evacuation,
      // it relies on heuristics to determine the sizes of the movable and non-movable clusters.
      // Unfortunately those heuristics are very conservative, and if the volume area toward the end is very congested, so there is no contiguous unallocated space at the end,
      // the shrink operation commonly fails stating that there is not enough space to be reclaimed.
      // To circumvent, we call the VDS volume shrink method in a loop requesting to shrink to lesser and lesser amounts, until success.

      var reclaimable = volume.QueryMaxReclaimableBytes();

      // Example: 60 MiB reclaimable is tried first, then 35 MiB after a too-big failure, then 10
      // MiB fails the loop condition, so the method returns 0 without trying it.
      while (reclaimable > SmartShrinkExpectationReduction)
      {
        try
        {
          return await MonitorVds(volume.Shrink(reclaimable, 0), ct, progress);
        }
        catch (COMException ex) when (ex.HResult == TooBigHresult)
        {
          // Only the too-big HRESULT leads to a retry; any other exception, including
          // cancellation, propagates.
          reclaimable -= SmartShrinkExpectationReduction;
        }
      }

      // Reached when the initial estimate was at most 25 MiB or every retry was rejected.
      return 0;
    }

    /// <summary>
    /// The cookie returned by Advise is passed to Unadvise when the result is disposed.
    /// </summary>
    public IDisposable MonitorEvents(Action<Notification[]> handler) => ScopedAction.Create(Service.Advise(new Sink(handler)), Service.Unadvise);
    public IDisposableValue<BlockingCollection<Notification>> GatherEvents(Predicate<Notification> predicate = null)
    {
      var notifications = new BlockingCollection<Notification>();
      // A null predicate keeps every notification.
      var monitor = MonitorEvents(a =>
      {
        foreach (var e in a.Where(n => predicate?.Invoke(n) ?? true))
        {
          notifications.Add(e);
        }
      });

      // Disposal unregisters the sink first and only then disposes the collection the handler adds
      // to.
      return ScopedAction.Create(notifications, n =>
      {
        monitor.Dispose();
        n.Dispose();
      });
    }

    public ITransaction<VdsDisk> Attach(IVirtualDisk vDisk, VirtualDiskAttachOptions options, TimeSpan timeout)
    {
      // Gathering starts before the attach so that a disk-arrival notification raised during the
      // attach is not missed.
      using (var events = GatherEvents())
      {
        Log.Info("Attaching virtual disk " + vDisk.FilePath);
        var attachTransaction = _virtualDiskService.Attach(vDisk, options);
        try
        {
          using (var cancellationTokenSource = new CancellationTokenSource(timeout))
          {
            var path = vDisk.PhysicalDevicePath;
            Log.InfoFormat("Waiting {0} for {1} to show up in VDS", timeout, path);
            // Consumes disk-arrival notifications until one resolves to a disk whose name matches
            // the physical device path; when the timeout elapses, the enumeration throws
            // OperationCanceledException, which the catch below handles.
            var disk = GetByDevicePath(
              "Disk",
              path,
              events.Value.GetConsumingEnumerable(cancellationTokenSource.Token)
                .Where(e => e.Type == NotificationType.Disk && e.Disk.Event == EventType.DiskArrive)
                .Select(e => (VdsDisk)Service.GetObject(e.Disk.DiskId, ObjectType.Disk)),
              d => d.GetProperties().Name,
              false
            );
            // The returned transaction owns the attach, so disposing it undoes the attach.
            return DelegatedTransaction.Create(disk, attachTransaction);
          }
        }
        catch (Exception)
        {
          // we need to undo attach transaction if we couldn't find the disk (timeout or user cancellation)
          attachTransaction.Dispose(); // attach transaction is the only resource
          throw;
        }
      }
    }

    /// <summary>
    /// Waits until all given disks provide their partitions as volumes
    /// </summary>
    public async Task WhenAllVolumesAreReady(IEnumerable<string> diskPaths, TimeSpan activityTimeout, IProgress<int> progress)
    {
      // activityTimeout limits the wait between two completions, not the total time.
      using (var cts = new CancellationTokenSource())
      {
        var pending = diskPaths.Select(p => WhenAllVolumesAreReady(p, cts.Token)).ToList();
        var diskCount = pending.Count;
        Log.InfoFormat("Waiting for volumes to be ready on {0} disks", pending.Count);
        while (pending.Count > 0)
        {
          // The delay races the pending disk tasks; a fresh delay is started on each pass.
          var task = await _taskUtil.WhenAny(pending.Concat(new[] {_taskUtil.Delay(activityTimeout, cts.Token)}));
          // Disk tasks are Task<string> and the delay is not, so a non-string winner means no disk
          // finished within activityTimeout.
          if (!(task is Task<string> done))
          {
            Log.WarnFormat("There are still {0} disks with volumes pending, but none have become ready after {1}.  Aborting.", pending.Count, activityTimeout);
            cts.Cancel();
            break;
          }

          pending.Remove(done);
          Log.InfoFormat("Finished waiting for volumes of disk {0} ({1}).  Waiting for {2} more disks", done.Result, task.Status, pending.Count);
          // With three disks, integer division reports 33, 66, then 100.
          progress?.Report(100 * (diskCount - pending.Count) / diskCount);
        }

        // After an abort this awaits the remaining tasks, which the cancelled token ends.
        await _taskUtil.WhenAll(pending);
      }
    }

    public virtual async Task<string> WhenAllVolumesAreReady(string diskPath, CancellationToken ct)
    {
      // Opens the disk for read with read/write sharing and issues the AreVolumesReady control
      // code; the path is returned so the caller can tell which disk finished.
      using (var handle = _fileFactory.ScopeResultOf(x => x.Create(diskPath, FileAccess.Read, FileShare.ReadWrite, FileMode.Open, FileAttributes.Normal, FileOptions.None)))
      {
        await handle.Value.SimpleIoctl(DeviceControlCodes.AreVolumesReady, ct);
        return diskPath;
      }
    }

    public virtual Stack<string> OfflineVolume(VdsVolume volume)
    {
      // Properties are read once before any change, so the dismount and offline checks use the
      // volume's initial state.
      var props2 = volume.GetProperties2();
      var volumeName = props2.Name;
      var savedPaths = new Stack<string>();
      try
      {
        foreach (var path in volume.EnumerateAccessPaths())
        {
          Log.InfoFormat("Deleting access path '{0}' for volume '{1}'", path, volumeName);
          volume.DeleteAccessPath(path, true);
          // Each path is recorded only after its deletion succeeds, so the rollback re-adds only
          // paths that were actually removed.
          savedPaths.Push(path);
        }

        if (!props2.Flags.HasFlag(VolumeFlags.PermanentlyDismounted))
        {
          Log.InfoFormat("Dismounting volume '{0}'", volumeName);
          volume.Dismount(true, true);
        }

        if (props2.Status != VolumeStatus.Offline)
        {
          Log.InfoFormat("Offlining volume '{0}'", volumeName);
          volume.OfflineVolume();
        }
      }
      catch
      {
        // Access paths already removed are put back before the failure propagates.
        while (savedPaths.Count > 0)
        {
          // Paths come back in reverse order of removal; a restore failure is logged so the
          // remaining paths are still tried.
          var path = savedPaths.Pop();
          try
          {
            volume.AddAccessPath(path);
          }
          catch (Exception ex)
          {
            Log.WarnFormat("Failed to restore access path '{0}' for volume '{1}': {2}", path, volumeName, ex);
          }
        }

        throw;
      }

      // On success the caller gets the removed access paths to add back later.
      return savedPaths;
    }

    public IDisposable OfflineDisk(VdsDisk disk, bool setReadOnly = true)
    {
      var diskProps = disk.GetProperties();
      var diskName = diskProps.Name;
      // These flags record what this call changed, so the undo action reverts only those steps.
      var broughtOffline = false;
      var madeReadonly = false;
      // Keys are the Base64 form of each volume's UniqueId, because after onlining the volumes are
      // fetched again as new objects from arrival notifications.
      var volumes = new Dictionary<string, Stack<string>>();
      var scoped = ScopedAction.Create(disk, d =>
          {
            try
            {
              // Gathering volume-arrival notifications starts before the read-only flag is cleared
              // and the disk is onlined, so arrivals caused by those steps are captured.
              using (var events = GatherEvents(n => n.Type == NotificationType.Volume && n.Volume.Event == EventType.VolumeArrive))
              {
                if (madeReadonly)
                {
                  Log.InfoFormat("Setting disk '{0}' to read/write", diskName);
                  disk.ClearFlags(DiskFlags.ReadOnly);
                }

                if (broughtOffline)
                {
                  Log.InfoFormat("Onlining disk '{0}'", diskName);
                  disk.Online();
                }

                // If no volume was offlined, there is nothing to wait for.
                if (volumes.Count == 0)
                {
                  return;
                }

                var count = 0;
                // Waits at most 5 seconds for arrivals; the resulting OperationCanceledException
                // is caught and logged below.
                using (var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                  foreach (var e in events.Value.GetConsumingEnumerable(cancellationTokenSource.Token))
                  {
                    var vol = (VdsVolume)Service.GetObject(e.Volume.VolumeId, ObjectType.Volume);
                    // Arriving volumes that this call did not take offline are skipped.
                    if (!volumes.TryGetValue(Convert.ToBase64String(vol.GetProperties2().UniqueId), out var paths))
                    {
                      continue;
                    }

                    while (paths.Count > 0)
                    {
                      vol.AddAccessPath(paths.Pop());
                    }

                    // Stops once as many matching arrivals as recorded volumes have been handled.
                    if (++count >= volumes.Count)
                    {
                      break;
                    }
                  }
                }
              }
            }
            catch (Exception ex)
            {
              // Undo failures are logged rather than thrown, so disposing the result does not
              // raise.
              Log.WarnFormat("Failed to fully bring disk '{0}' back online: {1}", diskName, ex);
            }
          }
      );
      try
      {
        foreach (var volume in EnumerateVolumes(disk))
        {
          // If OfflineVolume throws partway, volumes already recorded are restored by the undo
          // action in the catch below; Add throws on a duplicate UniqueId.
          volumes.Add(Convert.ToBase64String(volume.GetProperties2().UniqueId), OfflineVolume(volume));
        }

        // Status and flags come from the snapshot taken at entry.
        if (diskProps.Status != DiskStatus.Offline)
        {
          Log.InfoFormat("Offlining disk '{0}'", diskName);
          disk.Offline();
          broughtOffline = true;
        }

        if (setReadOnly && !diskProps.Flags.HasFlag(DiskFlags.ReadOnly))
        {
          Log.InfoFormat("Setting disk '{0}' to readonly", diskName);
          disk.SetFlags(DiskFlags.ReadOnly);
          madeReadonly = true;
        }
      }
      catch
      {
        // On failure the partial changes are undone before the exception propagates.
        scoped.Dispose();
        throw;
      }

      return scoped;
    }

    private static T GetByDevicePath<T>(string itemType, string itemPath, IEnumerable<T> objects, Func<T, string> getPath, bool throwNotFound = true)
      where T : class
    {
      // If itemPath is not a device path, the name passed on is null.
      var obj = TryGetByDeviceName(DeviceNameFromPath(itemPath), objects, getPath);
      if (throwNotFound && obj == null)
      {
        throw CreateItemNotFoundException(itemType, itemPath);
      }

      return obj;
    }

    private static T GetByDeviceName<T>(string itemType, string itemName, IEnumerable<T> objects, Func<T, string> getPath)
      where T : class => TryGetByDeviceName(itemName, objects, getPath) ?? throw CreateItemNotFoundException(itemType, itemName);

    private static T TryGetByDeviceName<T>(string itemName, IEnumerable<T> objects, Func<T, string> getPath)
      where T : class => objects.FirstOrDefault(o => string.Equals(DeviceNameFromPath(getPath(o)), itemName, StringComparison.OrdinalIgnoreCase));

    private static string DeviceNameFromPath(string path)
    {
      // Returns null for a path without the device prefix, so callers treat it as not a device
      // path.
      var match = DevicePathPattern.Match(path);
      if (!match.Success)
      {
        return null;
      }

      return match.Groups["name"].Value;
    }

    private static GlobalizedErrorException<ItemNotFoundCategory> CreateItemNotFoundException(string itemType, string itemPath) => GlobalizedErrorException.Create(
      ErrorMessageId.AffectedItemsAreMissing,
      new ItemNotFoundCategory
      {
        Item = itemType,
        AdditionalInfo = itemPath,
      });

    /// <summary>
    /// Passes each notification batch to the handler as a whole; the count argument is not used.
    /// </summary>
    public class Sink : IVdsAdviseSink
    {
      private readonly Action<Notification[]> _handler;

      public Sink(Action<Notification[]> handler)
      {
        _handler = handler;
      }

      public int OnNotify(int notificationCount, Notification[] notifications)
      {
        _handler(notifications);
        // Returns 0, the COM success code, whatever the handler does short of throwing.
        return 0;
      }
    }
  }
}
