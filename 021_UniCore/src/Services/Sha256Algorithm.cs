using System;
using System.IO;
using System.Security.Cryptography;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public class Sha256Algorithm : IHashAlgorithm, IDisposable
    {
        /// <summary>
        /// One hash instance is reused for every call, so one service must not hash on two threads
        /// at once.
        /// </summary>
        private readonly SHA256 _algorithm = SHA256.Create();

        public byte[] ComputeHash(Stream stream) => _algorithm.ComputeHash(stream);

        public void Dispose() => _algorithm.Dispose();
    }
}
