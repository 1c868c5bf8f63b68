/*
 * Runs HfCopyOperation end to end against a real temporary folder and a per-user registry key. It
 * uses the signed, unsigned and altered packages that the shared fixture builds once. xUnit makes
 * a new instance for every test, so each test gets its own destination folder and an empty list
 * that collects progress events. Dispose then deletes that folder and the test key. The settings
 * function answers only the package path, as the installer would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using HotFix;
using Microsoft.Win32;
using Xunit;

namespace HFCopyOperation.Tests
{
    public class HfCopyOperationTests : IClassFixture<PackageFixture>, IDisposable
    {
        private const string TestKey = @"Software\HFCopyOperationTests";
        private readonly PackageFixture packages;
        /// <summary>
        /// A fresh GUID per instance keeps tests from seeing each other's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hfcopy-dst-" + Guid.NewGuid());
        private readonly List<ProgressEvent> events = new List<ProgressEvent>();
        private readonly LoggerFunc log = line => { };
        private readonly ProgressEventFunc progress;

        public HfCopyOperationTests(PackageFixture packages)
        {
            this.packages = packages;
            // This is set here rather than in a field initializer because an initializer may not
            // read another instance field such as events.
            progress = events.Add;
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            // Passing false keeps the delete quiet when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
        }

        private static GetSettingFunc Package(string path)
        {
            return name => name == "packedpath" ? path : "";
        }

        private string Dst(string name)
        {
            return Path.Combine(folder, name);
        }

        private static void BackupInstallCommit(HotFixOperation operation)
        {
            operation.Backup();
            operation.Install();
            operation.Commit();
        }

        [Fact]
        public void CopiesUnderOwnNameOverOlderFile()
        {
            File.WriteAllText(Dst("package.dll"), "old");
            var operation = new HfCopyOperation(log, progress, Package(packages.Signed), folder);

            // With no file name given, the installed file keeps the package's own name,
            // package.dll.
            Assert.Equal(Dst("package.dll"), operation.GetFileToCheckPath());
            BackupInstallCommit(operation);

            Assert.Equal(File.ReadAllBytes(packages.Signed), File.ReadAllBytes(Dst("package.dll")));
            // Only the one file remains after Commit, so the backup of the old copy is gone, and
            // each of the three events names the destination.
            Assert.Equal(new[] { Dst("package.dll") }, Directory.GetFiles(folder));
            Assert.Equal(3, events.Count);
            Assert.All(events, e => Assert.Contains(Dst("package.dll"), e.Message));
        }

        [Fact]
        public void HigherInstalledVersionIsKeptUnlessForced()
        {
            string mscorlib = typeof(object).Assembly.Location;
            File.Copy(mscorlib, Dst("package.dll"));

            var kept = new HfCopyOperation(log, progress, Package(packages.Signed), folder, false);
            // Without force, the operation has nothing to check, leaves the file untouched and
            // reports no progress; with force, the same package replaces it.
            Assert.Null(kept.GetFileToCheckPath());
            BackupInstallCommit(kept);
            Assert.Equal(File.ReadAllBytes(mscorlib), File.ReadAllBytes(Dst("package.dll")));
            Assert.Empty(events);

            BackupInstallCommit(new HfCopyOperation(log, progress, Package(packages.Signed), folder, true));
            Assert.Equal(File.ReadAllBytes(packages.Signed), File.ReadAllBytes(Dst("package.dll")));
        }

        [Fact]
        public void RegistryValueIsWrittenOnCommitOnly()
        {
            string target = Path.Combine(folder, "new", "sub");
            string installed = Path.Combine(target, "app.dll");
            // The last segment names the value and the rest names the key, so this path targets
            // Path under the Package subkey read below.
            string regValue = @"HKEY_CURRENT_USER\" + TestKey + @"\Package\Path";
            Func<object> value = () => Registry.GetValue(@"HKEY_CURRENT_USER\" + TestKey + @"\Package", "Path", null);

            var rolledBack = new HfCopyOperation(log, progress, Package(packages.Signed), target, false, regValue, "app.dll");
            rolledBack.Backup();
            rolledBack.Install();
            Assert.True(File.Exists(installed));
            Assert.Null(value());
            // Install creates the missing target folders and the file but writes nothing to the
            // registry, and Rollback writes nothing either.
            rolledBack.Rollback();
            Assert.Null(value());

            BackupInstallCommit(new HfCopyOperation(log, progress, Package(packages.Signed), target, true, regValue, "app.dll"));
            Assert.Equal(installed, value());

            // The test expects no value from this path, which is one segment shorter than the one
            // above.
            BackupInstallCommit(new HfCopyOperation(log, progress, Package(packages.Signed), target, true, @"HKEY_CURRENT_USER\" + TestKey + @"\Short", "app.dll"));
            Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\" + TestKey, "Short", null));
        }

        [Fact]
        public void CommitRemovesOldFilesButKeptAndInstalledOnes()
        {
            Directory.CreateDirectory(Dst("sub"));
            Directory.CreateDirectory(Dst("keep"));
            File.WriteAllText(Dst("old.txt"), "old");
            File.WriteAllText(Dst(Path.Combine("sub", "old.txt")), "old");
            File.WriteAllText(Dst(Path.Combine("keep", "Kept.txt")), "kept");
            File.WriteAllText(Dst("app.dll"), "old");

            // The keep list is '|'-separated. One entry names a file that does not exist, and the
            // other differs from the real file only in letter case, yet it still keeps that file.
            BackupInstallCommit(new HfCopyOperation(log, progress, Package(packages.Signed), folder, false, "", "app.dll", true,
                Dst(Path.Combine("other", "x.txt")) + "|" + Dst(Path.Combine("KEEP", "kept.TXT"))));

            // Commit removed every other top-level file and the sub folder, but kept the folder
            // that holds the kept file.
            Assert.Equal(new[] { Dst("app.dll") }, Directory.GetFiles(folder));
            Assert.Equal(File.ReadAllBytes(packages.Signed), File.ReadAllBytes(Dst("app.dll")));
            Assert.Equal(new[] { Dst("keep") }, Directory.GetDirectories(folder));
            Assert.True(File.Exists(Dst(Path.Combine("keep", "Kept.txt"))));

            // A first install into a folder that does not exist yet.
            BackupInstallCommit(new HfCopyOperation(log, progress, Package(packages.Signed), Dst("new"), false, "", "app.dll", true, ""));
            Assert.Equal(File.ReadAllBytes(packages.Signed), File.ReadAllBytes(Dst(Path.Combine("new", "app.dll"))));
        }

        [Fact]
        public void RollbackRestoresOldFile()
        {
            File.WriteAllText(Dst("package.dll"), "old");
            var operation = new HfCopyOperation(log, progress, Package(packages.Signed), folder);
            operation.Backup();
            operation.Install();
            operation.Rollback();
            // Rollback puts the old contents back and leaves no backup file beside it.
            Assert.Equal("old", File.ReadAllText(Dst("package.dll")));
            Assert.Equal(new[] { Dst("package.dll") }, Directory.GetFiles(folder));

            // When no older file existed, the test expects Rollback to leave the installed package
            // in place.
            File.Delete(Dst("package.dll"));
            var firstInstall = new HfCopyOperation(log, progress, Package(packages.Signed), folder);
            firstInstall.Backup();
            firstInstall.Install();
            firstInstall.Rollback();
            Assert.Equal(File.ReadAllBytes(packages.Signed), File.ReadAllBytes(Dst("package.dll")));
        }

        [Fact]
        public void RefusesUnsignedOrAlteredPackageAndMissingSetting()
        {
            string refused = new ResourceManager("HFCopyOperation.Properties.Resources", typeof(HfCopyOperation).Assembly)
                .GetString("IDS_FAIL_GET_HF_PATH");
            foreach (string package in new[] { packages.Unsigned, packages.Altered })
            {
                // Assert.Throws demands exactly Exception, not a subclass; the altered copy is
                // refused because one flipped byte breaks its signature hash.
                var ex = Assert.Throws<Exception>(() => new HfCopyOperation(log, progress, Package(package), folder));
                Assert.Equal(refused, ex.Message);
            }

            // With no packedpath, the parent-process lookup's own exception comes through.
            var original = Assert.ThrowsAny<Exception>(() => new HfCopyOperation(log, progress, Package(""), folder));
            Assert.NotEqual(refused, original.Message);
            // Nothing is copied into the destination when construction throws.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void Is64BitOsMatchesEnvironment()
        {
            Assert.Equal(Environment.Is64BitOperatingSystem, HfCopyOperation.Is64BitOs());
        }
    }
}
