using System.IO;
using System.Text;
using Newtonsoft.Json;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public class JsonConverter : IJsonConverter
    {
        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>
        /// Indented output.
        /// </summary>
        public string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
    }

    public class JsonSerializerFactory : IJsonSerializerFactory
    {
        public IJsonSerializer CreateDefault(JsonSerializerSettings settings) => new Serializer(JsonSerializer.CreateDefault(settings));

        private class Serializer : IJsonSerializer
        {
            private readonly JsonSerializer _serializer;

            public Serializer(JsonSerializer serializer)
            {
                _serializer = serializer;
            }

            public void Serialize(Stream stream, object value)
            {
                // UTF-8 without a byte order mark. leaveOpen keeps the caller's stream open, and
                // disposing the writer flushes it.
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                {
                    _serializer.Serialize(writer, value);
                }
            }

            public T Deserialize<T>(Stream stream)
            {
                // A byte order mark, if present, picks the encoding. The reader leaves the
                // caller's stream open.
                using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 1024, true)))
                {
                    return _serializer.Deserialize<T>(reader);
                }
            }
        }
    }

    public class GuestFileProducerConsumer : IGuestFileProducerConsumer
    {
        private readonly IJsonConverter _converter = new JsonConverter();

        /// <summary>
        /// Replaces any existing file.
        /// </summary>
        public void SerializeToFile(string path, object value) => File.WriteAllText(path, _converter.Serialize(value));
    }

    public class TextConverterService : ITextConverterService
    {
        /// <summary>
        /// Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET Core.
        /// </summary>
        public string EncodeDefaultString(byte[] bytes) => Encoding.Default.GetString(bytes);
    }
}
