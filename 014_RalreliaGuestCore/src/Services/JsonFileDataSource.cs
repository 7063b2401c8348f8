using System;
using System.Collections;
using System.IO;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Data read from a JSON file of the data repository, whose name the settings give. A missing
    /// or empty file reads as empty data (an empty list or an object with its initial values), so
    /// the sources built on it see no entries rather than null.
    /// </summary>
    public class JsonFileDataSource<T> : FileBasedDataSource<T>
    {
        private readonly IJsonConverter _jsonConverter;
        private readonly ILayerSettingsService _settings;
        private readonly Func<ILayerSettingsService, string> _filename;

        public JsonFileDataSource(IFileService fileService, IJsonConverter jsonConverter, ILayerSettingsService settings, Func<ILayerSettingsService, string> filename)
            : base(fileService)
        {
            _jsonConverter = jsonConverter;
            _settings = settings;
            _filename = filename;
        }

        protected internal override string FilePath => Path.Combine(_settings.JsonDataRepositoryPath, _filename(_settings));

        protected internal override T LoadData()
        {
            var path = FilePath;
            var data = FileService.FileExistsAndCanRead(path) ? _jsonConverter.Deserialize<T>(FileService.ReadAllText(path)) : default(T);
            return data != null ? data : _jsonConverter.Deserialize<T>(typeof(IEnumerable).IsAssignableFrom(typeof(T)) ? "[]" : "{}");
        }
    }
}
