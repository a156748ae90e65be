using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using ValleNo.AppLauncher.Service.Definitions;
using ValleNo.AppUpdater;
using ValleNo.AppUpdater.Definitions;

namespace ValleNo.AppLauncher.Service
{
    public static class Launcher
    {
        /// <summary>
        /// Updates the app, then runs its procedure once. A failed update surfaces as an
        /// AggregateException around the AppUpdateFailedException. The assembly is loaded from its
        /// bytes, so its file stays free for the next update and a new build runs without a restart.
        /// </summary>
        public static void Launch<T>(string manifestPath, string runtimePath, string manifestUrl, string updateUrl, EventLog eventLog) where T : IServiceLauncherManifest, IManifest
        {
            var manifest = new Updater(manifestPath, runtimePath, manifestUrl, updateUrl).GetLatestVersion<T>().Result;

            var assembly = Assembly.Load(File.ReadAllBytes(Path.Combine(runtimePath, manifest.ServiceAssembly)));
            var procedure = (IServiceProcedure)Activator.CreateInstance(assembly.GetType(manifest.ServiceProcedureType, true));

            procedure.Run(eventLog);
        }
    }
}
