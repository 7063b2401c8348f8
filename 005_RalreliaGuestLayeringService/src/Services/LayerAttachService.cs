using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// An app layer's file, in the elastic layer repository, is shared by every machine: it is
    /// attached through a temporary differencing disk, as the app user. A user disk is the user's
    /// own and is attached writable, as the user. Opening, attaching and reading the volume are
    /// each retried as often as the settings say. The attach is permanent, so it outlives the
    /// disk's handle and a restart of the service.
    /// </summary>
    internal class LayerAttachService : ILayerAttachService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IVirtualDiskService _virtualDiskService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IExecutionService _executionService;

        public LayerAttachService(IVirtualDiskService virtualDiskService, ILayerSettingsService layerSettingsService, IExecutionService executionService)
        {
            _virtualDiskService = virtualDiskService;
            _layerSettingsService = layerSettingsService;
            _executionService = executionService;
        }

        public VolumeInfo AttachDisk(IRequestContext context, string file, bool isUserDisk)
        {
            var path = GetPath(file, isUserDisk);
            Log.InfoFormat("Attaching {0} disk '{1}'", isUserDisk ? "user" : "layer", path);

            using (var diskHolder = Retry(_layerSettingsService.ElasticLayerOpenDiskRetries, "open", path, () => isUserDisk
                ? context.AsUser(() => _virtualDiskService.Open(path, VirtualDiskOpenMode.Modify))
                : context.AsAppUser(() => _virtualDiskService.Open(path, VirtualDiskOpenMode.NonPersistent))))
            using (var attach = Retry(_layerSettingsService.ElasticLayerAttachRetries, "attach", path, () => _virtualDiskService.Attach(diskHolder.Disk)))
            {
                var volume = Retry(_layerSettingsService.ElasticLayerReadVolumeRetries, "read the volume of", path, () =>
                {
                    var volumeInfo = diskHolder.Disk.GetVolumes().FirstOrDefault() ?? throw new InvalidOperationException($"No volume on '{path}'");
                    return volumeInfo.IsValid ? volumeInfo : throw volumeInfo.Exception;
                });
                attach.Commit();
                Log.InfoFormat("Attached '{0}' as volume {1}", path, volume);
                return volume;
            }
        }

        /// <summary>
        /// Opens the file for detach and detaches it. Only user disks come here: LayerConfigService
        /// leaves app layers attached.
        /// </summary>
        public void DetachDisk(IRequestContext context, string file, bool isUserDisk)
        {
            var path = GetPath(file, isUserDisk);
            Func<IVirtualDiskHolder> open = () => _virtualDiskService.Open(path, VirtualDiskOpenMode.Modify, true);
            using (var diskHolder = isUserDisk ? context.AsUser(open) : context.AsAppUser(open))
            {
                _virtualDiskService.Detach(diskHolder.Disk);
            }
        }

        private string GetPath(string file, bool isUserDisk)
        {
            return isUserDisk ? file : Path.Combine(_layerSettingsService.ElasticLayerRepositoryPath, file);
        }

        private T Retry<T>(int retries, string action, string path, Func<T> func)
        {
            var failures = 0;
            return _executionService.Repeat(func).While(e =>
            {
                Log.WarnFormat("Could not {0} '{1}' (attempt {2} of {3}): {4}", action, path, failures + 1, retries + 1, e.Message);
                return failures++ < retries;
            }).Execute();
        }
    }
}
