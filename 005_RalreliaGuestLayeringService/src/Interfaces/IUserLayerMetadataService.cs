using System;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The metadata file of a mounted user layer.
    /// </summary>
    public interface IUserLayerMetadataService
    {
        UserLayerMetadata Get(string volumePath);

        /// <summary>
        /// Reads the metadata, lets updater change it and writes it back.
        /// </summary>
        void Update(string volumePath, Action<UserLayerMetadata> updater);
    }
}
