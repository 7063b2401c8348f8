/*
 * Reads and rewrites the JSON metadata file at Program Files\Ralrelia\Etc\UserLayer.json on a
 * given volume path. Get returns null on any failure, whether the file is missing, cannot be
 * opened, or fails to deserialize. Update reads through Get, starts from a new UserLayerMetadata
 * when Get returns null, applies the caller's changes, and overwrites the file with indented JSON.
 */
using System;
using System.IO;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using Uni.Core.Contract;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(new ElasticLayerMode[] { ElasticLayerMode.ElasticLayer })]
    public class UserLayerMetadataService : IUserLayerMetadataService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly INativeFileStreamFactory _fileStreamFactory;
        private readonly IJsonSerializer _serializer;
        private readonly IMachineIdentityService _machineIdentityService;

        public UserLayerMetadataService(INativeFileStreamFactory fileStreamFactory, IJsonSerializerFactory serializerFactory, IMachineIdentityService machineIdentityService)
        {
            _fileStreamFactory = fileStreamFactory;
            _machineIdentityService = machineIdentityService;
            // Indented output keeps the written file human-readable.
            var settings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented
            };

            _serializer = serializerFactory.CreateDefault(settings);
        }

        public UserLayerMetadata Get(string volumePath)
        {
            try
            {
                using (var reader = CreateStream(volumePath, FileAccess.Read))
                {
                    return _serializer.Deserialize<UserLayerMetadata>(reader);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including a missing file, turns into a null result.
                Log.WarnFormat("Swallowing Exception in UserLayerMetadateService.Get({0}):\r\n{1}", volumePath, ex);
                return null;
            }
        }


        public void Update(string volumePath, Action<UserLayerMetadata> updater)
        {
            // When the file is missing or unreadable, the file ends up holding default metadata
            // plus the caller's changes.
            var metadata = Get(volumePath) ?? new UserLayerMetadata();
            updater(metadata);

            // Opening for write uses FileMode.Create, which replaces the whole previous file.
            using (var writer = CreateStream(volumePath, FileAccess.Write))
            {
                _serializer.Serialize(writer, metadata);
            }
        }

        private FileStream CreateStream(string volumePath, FileAccess access)
        {
            // Reads require an existing file, while writes create or truncate. FileShare.Read lets
            // other readers open the file while it is in use.
            return _fileStreamFactory.Create(GetPathToMetadataFile(volumePath),
                access == FileAccess.Read ? FileMode.Open : FileMode.Create,
                access,
                FileShare.Read);
        }

        private static string GetPathToMetadataFile(string volumePath)
        {
            // Appends a backslash only when it is missing. "E:" becomes "E:\Program
            // Files\Ralrelia\Etc\UserLayer.json", and "E:\" gets no second backslash.
            if (!volumePath.EndsWith(@"\")) volumePath += @"\";
            return volumePath + @"Program Files\Ralrelia\Etc\UserLayer.json";
        }
    }
}
