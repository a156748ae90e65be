using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvtaRia.Service.Launcher;
using EvtaRia.Shared.Launcher;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaRia.Tests
{
    public class ServiceTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        private class DrivenService : EvtaRiaService
        {
            public void Command(int command) => OnCustomCommand(command);
        }

        // Each test starts with an empty event log and no installed build.
        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NewFolder());
            File.Delete(LauncherConstants.ServiceManifestPath);
            if (Directory.Exists(LauncherConstants.ServiceRuntimePath))
                Directory.Delete(LauncherConstants.ServiceRuntimePath, true);
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string[] Messages(EventLog eventLog) => eventLog.Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();

        // Starts the process, and once LauncherConstants.ManifestUrl answers, returns it.
        private static Process Serve(string fileName, string arguments)
        {
            var server = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            using (var client = new WebClient())
            {
                for (var i = 0; ; i++)
                {
                    try { client.DownloadString(LauncherConstants.ManifestUrl); return server; }
                    catch (WebException) when (i < 600) { Thread.Sleep(200); }
                }
            }
        }

        private static Process Publish(int build) => Serve("bash", $"{Root}/stubs/update-server.sh {build} {new Uri(LauncherConstants.UpdateUrl).Port}");

        [Fact]
        public void RunsEachPublishedBuild()
        {
            var server = Publish(1);
            try
            {
                using (var service = new DrivenService())
                {
                    service.Command(129);
                    Assert.Equal(1, JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(LauncherConstants.ServiceManifestPath)).BuildNumber);
                    Assert.True(File.Exists(Path.Combine(LauncherConstants.ServiceRuntimePath, "StandInApp.dll")));

                    Publish(2).WaitForExit();
                    service.Command(129);
                    Assert.Equal(new[] { "Stand-in app build 1 ran", "Stand-in app build 2 ran" }, Messages(service.EventLog));
                }
            }
            finally
            {
                server.Kill();
            }
        }

        // Mono's installutil calls OnCommitted itself after Commit, as Mono's Installer.Commit is empty.
        private class DrivenInstaller : ProjectInstaller
        {
            public void Run()
            {
                var savedState = new Hashtable();
                Install(savedState);
                Commit(savedState);
                OnCommitted(savedState);
            }
        }

        private static void Install()
        {
            using (var installer = new DrivenInstaller())
                installer.Run();
        }

        [Fact]
        public void InstallRegistersTheSourceAndSetsRecovery()
        {
            var scFolder = NewFolder();
            var sc = Path.Combine(scFolder, "sc");
            File.WriteAllText(sc, $"#!/bin/sh\necho \"$@\" > {sc}.args\n");
            Process.Start("chmod", "+x " + sc).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", scFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
            EventLog.CreateEventSource("Stray", "cyletro-old");

            Install();
            Assert.Equal(Logging.LogName, EventLog.LogNameFromSourceName("EvtaRia.Service", "."));
            Assert.True(EventLog.Exists(Logging.LogName));
            Assert.False(EventLog.Exists("cyletro-old"));
            Assert.Equal("failure EvtaRia reset= 0 actions= restart/1000\n", File.ReadAllText(sc + ".args"));

            File.WriteAllText(sc, "#!/bin/sh\nexit 3\n");
            Assert.Equal("sc failure setting process exited with code 3", Assert.Throws<InvalidOperationException>(() => Install()).Message);
        }
    }
}
