using System.IO;
using Newtonsoft.Json;
using Uni.Core.Lifecycle;

namespace Uni.Core.Interfaces
{
    public interface IJsonConverter
    {
        T Deserialize<T>(string json);
        string Serialize(object value);
    }

    public interface IJsonSerializer
    {
        void Serialize(Stream stream, object value);
        T Deserialize<T>(Stream stream);
    }

    public interface IJsonSerializerFactory
    {
        IJsonSerializer CreateDefault(JsonSerializerSettings settings);
    }

    /// <summary>
    /// Writes the files the guest services read.
    /// </summary>
    public interface IGuestFileProducerConsumer
    {
        void SerializeToFile(string path, object value);
    }

    /// <summary>
    /// Decodes bytes as text.
    /// </summary>
    public interface ITextConverterService
    {
        /// <summary>
        /// The bytes as text of the system's default code page.
        /// </summary>
        string EncodeDefaultString(byte[] bytes);
    }

    public interface IHashAlgorithm
    {
        byte[] ComputeHash(Stream stream);
    }

    public interface IHashAlgorithmFactory : IRelease
    {
        IHashAlgorithm Create();
    }
}
