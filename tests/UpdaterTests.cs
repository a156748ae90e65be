/*
 * Tests the updater directly, with a local install folder and a served folder, each fresh per test
 * instance. The helper always serves build 2 and archive app.zip, and each test seeds the two
 * folders to steer the outcome.
 */
using System;
using System.IO;
using EvtaRia.Service.Launcher;
using EvtaRia.Shared.Launcher;
using ValleNo.AppUpdater;
using Xunit;

namespace EvtaRia.Tests
{
    public class UpdaterTests
    {
        private readonly string _folder = ServiceTests.NewFolder();
        private readonly string _served = ServiceTests.NewFolder();

        private Manifest GetLatestVersion()
        {
            // Manifest and runtime live under _folder; the URLs are the launcher's own, on the
            // port the test server binds.
            var updater = new Updater(Path.Combine(_folder, "manifest.json"), Path.Combine(_folder, "Runtime"), LauncherConstants.ManifestUrl, LauncherConstants.UpdateUrl);
            var server = ServiceTests.Serve(_served, 2, "app.zip");
            try
            {
                return updater.GetLatestVersion<Manifest>().Result;
            }
            finally
            {
                // Killed even when the update throws, so the port is free for the next test.
                server.Kill();
            }
        }

        [Fact]
        public void KeepsTheCurrentBuildWhenTheServersBuildIsNotNewer()
        {
            // The server's archive does not exist, so a download would fail.
            File.WriteAllText(Path.Combine(_folder, "manifest.json"), "{\"BuildNumber\": 2, \"Archive\": \"old.zip\"}");
            Directory.CreateDirectory(Path.Combine(_folder, "Runtime"));
            File.WriteAllText(Path.Combine(_folder, "Runtime", "app.txt"), "build 2");

            // Equal builds (2 and 2) keep the local manifest, which still names old.zip.
            Assert.Equal("old.zip", GetLatestVersion().Archive);
            Assert.Equal("build 2", File.ReadAllText(Path.Combine(_folder, "Runtime", "app.txt")));
        }

        [Fact]
        public void RefusesAnArchiveEntryOutsideTheRuntimeFolder()
        {
            // An entry one level up from Runtime would land directly in _folder.
            ServiceTests.WriteZip(Path.Combine(_served, "app.zip"), "../outside.txt", new byte[] { 1 });

            // The updater fails with AppUpdateFailedException, which .Result wraps in an
            // AggregateException.
            var ex = Assert.Throws<AggregateException>(() => GetLatestVersion());
            Assert.IsType<AppUpdateFailedException>(ex.InnerException);
            Assert.False(File.Exists(Path.Combine(_folder, "outside.txt")));
        }
    }
}
