/*
 * Checks that the collector zips a log folder, subfolders included, into a package that SaveAsTo
 * can copy elsewhere, and that a missing folder makes Collect return false. Each test works in its
 * own temporary folder, which is deleted on dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CompanionLogCollector;
using Xunit;

namespace CalsaLia.Tests
{
    public class LogFileCollectorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so a new GUID each time keeps tests from
        /// sharing a folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "collector-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deletes recursively; both tests create root, because Delete throws if it is absent.
            Directory.Delete(root, true);
        }

        [Fact]
        public void CollectPacksEveryLogFileAndSaveAsCopiesThePackage()
        {
            string logs = Path.Combine(root, "Companion");
            Directory.CreateDirectory(Path.Combine(logs, "old"));
            File.WriteAllText(Path.Combine(logs, "Companion.log"), "first line");
            File.WriteAllText(Path.Combine(logs, "old", "Companion.1.log"), "older line");

            LogFileCollector collector = new LogFileCollector(logs);
            Assert.True(collector.Collect());

            using (ZipArchive zip = ZipFile.OpenRead(collector.getLogFilePath()))
            {
                // Entry names are relative to the log folder with '/' separators, and they are
                // sorted so file-system order does not matter.
                Assert.Equal(new[] { "Companion.log", "old/Companion.1.log" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                using (StreamReader reader = new StreamReader(zip.GetEntry("old/Companion.1.log").Open()))
                {
                    Assert.Equal("older line", reader.ReadToEnd());
                }
            }

            string target = Path.Combine(root, "saved");
            Directory.CreateDirectory(target);
            collector.SaveAsTo(target);
            Assert.True(File.Exists(Path.Combine(target, Path.GetFileName(collector.getLogFilePath()))));
            // The package is deleted here so it does not outlive the test.
            File.Delete(collector.getLogFilePath());
        }

        [Fact]
        public void CollectFailsWhenTheLogFolderIsMissing()
        {
            Directory.CreateDirectory(root);
            Assert.False(new LogFileCollector(Path.Combine(root, "missing")).Collect());
        }
    }
}
