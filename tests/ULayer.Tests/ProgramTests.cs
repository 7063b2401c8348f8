using System.IO;
using Microsoft.Win32;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.LayeringService;
using Uni.Core.Base;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// ULayer's command line, through Main as the exe runs it.
    /// </summary>
    [Collection("Registry")]
    public class ProgramTests
    {
        /// <summary>
        /// Runs Main with the arguments, and returns its exit code and what it wrote.
        /// </summary>
        internal static (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            // The console writers are process-wide. They are restored in finally so that a
            // throwing Main does not leave later tests writing into these buffers.
            var (output, error) = (new StringWriter(), new StringWriter());
            var (consoleOut, consoleError) = (System.Console.Out, System.Console.Error);
            System.Console.SetOut(output);
            System.Console.SetError(error);
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                System.Console.SetOut(consoleOut);
                System.Console.SetError(consoleError);
            }
        }

        [Fact]
        public void AboutVersionPrintsTheVersion()
        {
            var run = Run("about.version");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(UniAssemblyVersion.Get() + System.Environment.NewLine, run.Output);
        }

        [Fact]
        public void HelpListsTheHiddenTargetsOnlyWithAMagicWord()
        {
            var help = Run("-?");
            // Both "shazam help" and a bare "shazam" print the full list, hidden verbs included.
            var all = Run("shazam", "help");
            var bare = Run("shazam");

            Assert.Equal(0, help.ExitCode);
            Assert.Contains("about.version", help.Output);
            Assert.DoesNotContain("app.deliver", help.Output);
            Assert.DoesNotContain("dev.", help.Output);
            Assert.DoesNotContain("setup.register", help.Output);
            Assert.Equal(0, all.ExitCode);
            foreach (var verb in new[] { "about.version", "app.deliver", "dev.lock", "disk.attach", "setup.register", "-debug" })
            {
                Assert.Contains(verb, all.Output);
            }
            // A bare magic word behaves exactly like asking for help: same exit code, same text.
            Assert.Equal((0, all.Output), (bare.ExitCode, bare.Output));
        }

        [Fact]
        public void AMissingRequiredParameterFailsThroughTheErrorHandler()
        {
            // The slash form of the magic word works too. The required revision parameter is
            // missing, so the error names it and the usage goes to standard output.
            var run = Run("/shazam", "app.deliver", "-id=7");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("revision", run.Error);
            Assert.StartsWith("Usage:", run.Output);
        }

        [Fact]
        public void CreateUserLayerGivesTheUserItsDataAndGoesOnToLookForTheLayerDisk()
        {
            var repository = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The key is cleared first so the run sees only RepositoryPath. With false, an absent
            // key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(GuestConstants.SoftwareRegistryKeyPath, false);
            using (var software = Registry.LocalMachine.CreateSubKey(GuestConstants.SoftwareRegistryKeyPath))
            {
                software.SetValue("RepositoryPath", repository);
            }

            var run = Run("shazam", "dev.createuserlayer", @"-user=DOM\alice");
            // The folder is removed before the asserts, so a failing assertion does not leave it
            // behind.
            Directory.Delete(repository, true);

            // Past the share lookup and the user's data, the search for an existing disk opens it
            // with kernel32's CreateFileW, which this machine lacks.
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("CreateFileW", run.Error);
        }
    }
}
