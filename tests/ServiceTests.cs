/*
 * End-to-end tests for the service launcher. They drive the service, its installer and the
 * mono-service host against short-lived local update servers. Each test starts a server process,
 * commands the service, and then reads the entries written to a per-test event log folder. The
 * tests share one port, process-wide environment variables and the launcher's fixed manifest and
 * runtime paths, so parallel runs are disabled and the constructor clears that state before each
 * test.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvtaRia.Service.Launcher;
using EvtaRia.Shared.Launcher;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using ValleNo.AppLauncher.Service.Definitions;
using ValleNo.AppUpdater;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaRia.Tests
{
    // Served as the app's build by FailingProcedureIsLoggedAndTheServiceGoesOn.
    public class FailingProcedure : IServiceProcedure
    {
        /// <summary>
        /// Throws on every run, so the service's handling of a failing procedure can be observed.
        /// </summary>
        public void Run(EventLog eventLog) => throw new InvalidOperationException("the procedure failed");
    }

    public class ServiceTests
    {
        /// <summary>
        /// Goes four levels up from the test binary's folder, so the stubs folder can be found for
        /// update-server.sh.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Every test server binds the port taken from the service's update URL, so the launcher
        /// reaches it without any change to its settings.
        /// </summary>
        private static readonly int Port = new Uri(LauncherConstants.UpdateUrl).Port;

        /// <summary>
        /// Exposes the protected OnCustomCommand, so a test can send commands without a service
        /// host.
        /// </summary>
        private class DrivenService : EvtaRiaService
        {
            public void Command(int command) => OnCustomCommand(command);
        }

        // Mono's installutil calls OnCommitted itself after Commit, as Mono's Installer.Commit is empty.
        private class DrivenInstaller : ProjectInstaller
        {
            public void Run()
            {
                // Install, Commit and OnCommitted all share this one state table.
                var savedState = new Hashtable();
                Install(savedState);
                Commit(savedState);
                OnCommitted(savedState);
            }
        }

        // Each test starts with an empty event log and no installed build.
        public ServiceTests()
        {
            // Mono keeps a local event log in the folder named here, so each test reads only its
            // own entries. Child processes started later inherit the variable, so they write to
            // the same folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NewFolder());
            File.Delete(LauncherConstants.ServiceManifestPath);
            // Directory.Delete throws on a missing folder, hence the check.
            if (Directory.Exists(LauncherConstants.ServiceRuntimePath))
                Directory.Delete(LauncherConstants.ServiceRuntimePath, true);
        }

        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Entry messages in log order, so tests can compare whole sequences.
        /// </summary>
        private static string[] Messages(EventLog eventLog) => eventLog.Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();

        // Starts the process, and once LauncherConstants.ManifestUrl answers, returns it.
        private static Process Serve(string fileName, string arguments)
        {
            // UseShellExecute is false, so the child inherits this process's environment,
            // including the event log folder.
            var server = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            using (var client = new WebClient())
            {
                for (var i = 0; ; i++)
                {
                    // Polls every 200 ms. Once i reaches 600 (about two minutes) the filter no
                    // longer matches and the WebException escapes.
                    try { client.DownloadString(LauncherConstants.ManifestUrl); return server; }
                    catch (WebException) when (i < 600) { Thread.Sleep(200); }
                }
            }
        }

        private static Process Publish(int build) => Serve("bash", $"{Root}/stubs/update-server.sh {build} {Port}");

        // Serves a folder holding manifest.json with the given build and archive, as the update server.
        internal static Process Serve(string folder, int build, string archive)
        {
            // Points the launcher at this test assembly and its FailingProcedure, so whatever
            // archive is served must contain EvtaRia.Tests.dll.
            var manifest = new Manifest { BuildNumber = build, Archive = archive, ServiceAssembly = "EvtaRia.Tests.dll", ServiceProcedureType = typeof(FailingProcedure).FullName };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(manifest));
            return Serve("python3", $"-m http.server {Port} --bind 127.0.0.1 --directory {folder}");
        }

        internal static void WriteZip(string path, string entryName, byte[] data)
        {
            // Disposing the stream completes the archive, so the file is only a valid zip after
            // the using block.
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                // The entry name is used as given, so a relative path such as ../outside.txt can
                // be written for tests of unsafe entries.
                zip.PutNextEntry(new ZipEntry(entryName));
                zip.Write(data, 0, data.Length);
            }
        }

        [Fact]
        public void RunsEachPublishedBuild()
        {
            var server = Publish(1);
            try
            {
                using (var service = new DrivenService())
                {
                    // Per the asserts below, this command updates to the published build and runs
                    // its procedure once.
                    service.Command(129);
                    Assert.Equal(1, JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(LauncherConstants.ServiceManifestPath)).BuildNumber);
                    // The archive's assembly is extracted into the runtime folder.
                    Assert.True(File.Exists(Path.Combine(LauncherConstants.ServiceRuntimePath, "StandInApp.dll")));

                    // The first server is still answering, so Serve returns at once. Waiting for
                    // this script to exit lets build 2's publishing finish before the next
                    // command.
                    Publish(2).WaitForExit();
                    service.Command(129);
                    // Build 2's message shows a new build runs inside the same service instance,
                    // without a restart.
                    Assert.Equal(new[] { "Stand-in app build 1 ran", "Stand-in app build 2 ran" }, Messages(service.EventLog));
                }
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void FailedUpdateIsLoggedAndEndsTheServiceWithCode1()
        {
            // The built service, with an update address where no server answers.
            var folder = NewFolder();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var config = Path.Combine(folder, "EvtaRia.Service.Launcher.exe.config");
            // Port 1 on loopback has no server, so the update fails before any procedure runs.
            File.WriteAllText(config, File.ReadAllText(config).Replace(LauncherConstants.UpdateUrl, "http://127.0.0.1:1/"));

            // --no-daemon keeps the host in the foreground so its exit code can be read. The lock
            // file and working directory sit in the temp copy.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{folder}/lock -d:{folder} EvtaRia.Service.Launcher.exe") { UseShellExecute = false });
            var exited = service.WaitForExit(60000);
            // A hung host is killed so it does not outlive the test.
            if (!exited)
                service.Kill();
            Assert.True(exited);
            Assert.Equal(1, service.ExitCode);

            // Read through the inherited event log folder. The update failure surfaces as an
            // AggregateException wrapping AppUpdateFailedException, from waiting on the update's
            // task.
            var message = Assert.Single(Messages(new EventLog(Logging.LogName)));
            Assert.Contains("TYPE: System.AggregateException", message);
            Assert.Contains("TYPE: " + typeof(AppUpdateFailedException).FullName, message);
        }

        [Fact]
        public void FailingProcedureIsLoggedAndTheServiceGoesOn()
        {
            var folder = NewFolder();
            // Packs this very test assembly as the app, so the served manifest's FailingProcedure
            // can be loaded from it.
            WriteZip(Path.Combine(folder, "app.zip"), "EvtaRia.Tests.dll", File.ReadAllBytes(typeof(FailingProcedure).Assembly.Location));
            var server = Serve(folder, 1, "app.zip");
            try
            {
                using (var service = new DrivenService())
                {
                    service.Command(129);
                    // A second command after a throwing procedure shows the service keeps handling
                    // commands.
                    service.Command(129);
                    var messages = Messages(service.EventLog);
                    Assert.Equal(2, messages.Length);
                    Assert.All(messages, m => Assert.Contains("TYPE: System.InvalidOperationException", m));
                }
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void InstallRegistersTheSourceAndSetsRecovery()
        {
            var scFolder = NewFolder();
            var sc = Path.Combine(scFolder, "sc");
            // A fake sc that records its arguments; echo appends the newline the assert expects.
            File.WriteAllText(sc, $"#!/bin/sh\necho \"$@\" > {sc}.args\n");
            Process.Start("chmod", "+x " + sc).WaitForExit();
            // Put first on PATH so the installer runs the fake instead of any real sc.
            Environment.SetEnvironmentVariable("PATH", scFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
            // A stray source in an old log, which installing is expected to remove.
            EventLog.CreateEventSource("Stray", "cyletro-old");

            new DrivenInstaller().Run();
            Assert.Equal(Logging.LogName, EventLog.LogNameFromSourceName("EvtaRia.Service", "."));
            Assert.True(EventLog.Exists(Logging.LogName));
            Assert.False(EventLog.Exists("cyletro-old"));
            // Recovery settings: never reset the failure count, and restart after 1000 ms.
            Assert.Equal("failure EvtaRia reset= 0 actions= restart/1000\n", File.ReadAllText(sc + ".args"));

            // The failing fake shows that a nonzero exit from sc aborts the install with its code
            // in the message.
            File.WriteAllText(sc, "#!/bin/sh\nexit 3\n");
            Assert.Equal("sc failure setting process exited with code 3", Assert.Throws<InvalidOperationException>(() => new DrivenInstaller().Run()).Message);
        }
    }
}
