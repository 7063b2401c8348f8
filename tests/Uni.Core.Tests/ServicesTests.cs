using System;
using System.IO;
using System.Linq;
using System.Threading;
using Uni.Core.Services;
using Xunit;

namespace Uni.Core.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void FileServiceEnumeratesReadsWritesAndBackfillsWithTheCallersPatterns()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var files = new FileService();
            try
            {
                files.CreateDirectory(Path.Combine(root, "a", "b"));
                files.WriteAllLines(Path.Combine(root, "a", "b", "x.ini"), new[] { "[info]", "drivername=unifltr" });
                files.WriteAllLines(Path.Combine(root, "a", "y.txt"), new[] { "y" });

                Assert.Equal(new[] { "x.ini" }, files.DirectoryGetFiles(root, "*.ini", SearchOption.AllDirectories).Select(Path.GetFileName));
                Assert.Empty(files.DirectoryEnumerateFiles(root, "*", SearchOption.TopDirectoryOnly));
                Assert.Equal(new[] { "b", "y.txt" }, files.DirectoryInfoGetFilesAndDirectories(Path.Combine(root, "a"), "*").Select(f => f.Name).OrderBy(n => n));
                Assert.Contains(files.ReadLines(Path.Combine(root, "a", "b", "x.ini")), l => l.StartsWith("drivername"));
                Assert.False(files.FileExistsAndCanRead(Path.Combine(root, "missing.json")));

                // Only what the target lacks is copied: folder c, b\x.ini (b exists) and y.txt.
                files.CreateDirectory(Path.Combine(root, "c", "b"));
                files.WriteAllLines(Path.Combine(root, "c", "y.txt"), new[] { "kept" });
                Assert.Equal(1, files.BackfillDirectory(Path.Combine(root, "a"), Path.Combine(root, "c"), true));
                Assert.Equal("kept", files.ReadAllText(Path.Combine(root, "c", "y.txt")).Trim());
                Assert.True(files.FileExistsAndCanRead(Path.Combine(root, "c", "b", "x.ini")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ShellRunServiceRunsACommandAndReturnsItsExitCodeAndOutput()
        {
            var result = new ShellRunService().Create("sh", "-c \"echo {0}; echo oops >&2; exit 3\"", "hello").Run();

            Assert.Equal(3, result.ExitCode);
            Assert.Equal(new[] { "hello" }, result.StdOut);
            Assert.Equal(new[] { "oops" }, result.StdErr);

            Assert.False(new ShellRunService().Run(null, "no-such-program-here", null, out var stdErr, out _, out var exitCode));
            Assert.NotEmpty(stdErr);
        }

        [Fact]
        public void ExecutionServiceRepeatsUntilItsConditionWhileItsExceptionsAllowOrUntilItsLimit()
        {
            var execution = new ExecutionService();
            var attempts = 0;
            Assert.Equal(3, execution.Repeat(() => ++attempts).Until(n => n == 3).Every(TimeSpan.Zero).Execute());

            attempts = 0;
            Assert.Equal(2, execution.Repeat(() => ++attempts < 2 ? throw new TimeoutException() : attempts)
                .While(e => e is TimeoutException).Every(TimeSpan.Zero).Execute());
            Assert.Throws<InvalidOperationException>(() => execution.Repeat(new Func<int>(() => throw new InvalidOperationException()))
                .While(e => e is TimeoutException).Execute());

            Assert.Throws<TimeoutException>(() => execution.Repeat(() => 0).Until(n => n == 1)
                .Every(TimeSpan.FromMilliseconds(20)).For(TimeSpan.FromMilliseconds(100)).Execute());
            var canceled = new CancellationTokenSource();
            canceled.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => execution.Repeat(() => System.Threading.Tasks.Task.FromResult(0))
                .Until(n => n == 1).CanceledBy(canceled.Token).Execute().GetAwaiter().GetResult());
        }
    }
}
