using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralrelia.Guest.Core.Services;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Services;
using Xunit;

namespace Ralrelia.Guest.Core.Tests
{
    public class JsonFileDataSourceTests
    {
        [Fact]
        public void TheFileNamedBySettingsIsReadFromTheRepositoryAndReadAgainOnceChanged()
        {
            using (var root = new ScratchRegistryRoot())
            using (var repository = new TemporaryDirectory())
            {
                using (var software = root.LocalMachine.CreateSubKey(GuestConstants.SoftwareRegistryKeyPath))
                {
                    software.SetValue("RepositoryPath", repository.Path);
                    software.SetValue("AssignmentFile", "Assignments.json");
                }
                var file = Path.Combine(repository.Path, "Assignments.json");
                // Layer 7 belongs to the first file content. The rewrite below has no layers, so
                // each assertion shows which read it saw.
                File.WriteAllText(file, @"[{""Sid"":""S-1-5-32-545"",""LayerAssignments"":[{""LayerId"":7,""RevisionNumber"":2}]}]");
                var source = new JsonFileDataSource<IList<UserLayerInfo>>(new FileService(), new JsonConverter(), new LayerSettingsService(root), s => s.AssignmentFile);

                Assert.Equal(7, source.GetData().Single().LayerAssignments.Single().LayerId);

                File.WriteAllText(file, @"[{""Sid"":""S-1-1-0""}]");
                // Puts the rewrite a minute after the first write, so the two cannot share one
                // time stamp.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
                Assert.Equal("S-1-1-0", source.GetData().Single().Sid);
            }
        }

        private sealed class TemporaryDirectory : IDisposable
        {
            /// <summary>
            /// A fresh folder per instance, named by a GUID without dashes, and removed with all
            /// its content.
            /// </summary>
            public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

            public void Dispose() => Directory.Delete(Path, true);
        }
    }
}
