using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Obrotro.Utils.Diagnostics;
using Xunit;

namespace Obrotro.Utils.Diagnostics.Tests
{
    public class FunctionTraceTests
    {
        /// <summary>
        /// Keeps only lines written with a category, as "category: message"; plain writes are
        /// dropped.
        /// </summary>
        class Lines : TraceListener
        {
            public readonly List<string> All = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
            public override void WriteLine(string message, string category) { All.Add(category + ": " + message); }
        }

        [Fact]
        public void TracesAtOrAboveMaxLevelAreWrittenAndEntryExitCarryTheCallingMethod()
        {
            var lines = new Lines();
            System.Diagnostics.Trace.Listeners.Add(lines);
            // MaxLevel and the listener list are process-wide, so both are restored in finally for
            // other tests.
            FunctionTrace.MaxLevel = FunctionTraceLevel.Warning;
            try
            {
                var ft = FunctionTrace.Enter(FunctionTraceLevel.Error);
                ft.Log(FunctionTraceLevel.Warn, "kept {0}", 1);
                ft.Log(FunctionTraceLevel.Info, "dropped");
                ft.Exit();
            }
            finally
            {
                FunctionTrace.MaxLevel = FunctionTraceLevel.Full;
                System.Diagnostics.Trace.Listeners.Remove(lines);
            }
            string method = GetType().FullName + "." + nameof(TracesAtOrAboveMaxLevelAreWrittenAndEntryExitCarryTheCallingMethod);
            // The category carries the level number: Error gives Entry1 and Exit1, Warn gives
            // Trace2. Info is past the Warning limit and is not written.
            Assert.Equal(new[] { "Entry1: " + method + " Entry ", "Trace2: " + method + " kept 1", "Exit1: " + method + " Exit " }, lines.All);
        }

        [Fact]
        public void FileListenerWritesStampedLinesUpToItsLevelToAFileInTheTempFolder()
        {
            string name = "ftl" + Guid.NewGuid().ToString("N");
            // Level 3 keeps Trace3 and drops Trace4; an Error line is written whatever the level.
            var listener = new FileTraceListener(name + ".txt", 3);
            listener.WriteLine("kept", "Trace3");
            listener.WriteLine("dropped", "Trace4");
            listener.WriteLine("always", "Error");

            // The listener writes to the temp folder and adds a timestamp suffix to the given
            // name.
            string file = Assert.Single(Directory.GetFiles(Path.GetTempPath(), name + "_*.txt"));
            Assert.Matches(@"^" + name + @"_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt$", Path.GetFileName(file));
            // The listener is never closed, so the file is opened sharing read and write access.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string[] written = reader.ReadToEnd().TrimEnd().Split('\n');
                Assert.Equal(2, written.Length);
                Assert.Matches(@"^\[ *[0-9a-f]+\] +\d\d/\d\d \d\d:\d\d:\d\d:\d{3}   Trace3: kept\r?$", written[0]);
                Assert.EndsWith("Error: always", written[1].TrimEnd('\r'));
            }
            File.Delete(file);
        }
    }
}
