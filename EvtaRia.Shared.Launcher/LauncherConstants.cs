/*
 * Computes fixed machine-wide locations under one base folder in CommonApplicationData: a control
 * panel and a service, each with a manifest.json and a Runtime folder, plus two text files and the
 * update addresses. Every property is rebuilt on each read, so nothing is cached.
 */
using System;
using System.Configuration;
using System.IO;

namespace EvtaRia.Shared.Launcher
{
    public class LauncherConstants
    {
        private static string BasePath => string.Format(@"{0}\ITXpress\EvtaRia", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        private static string ControlPanelBasePath => Path.Combine(BasePath, "ControlPanel");
        private static string ServiceBasePath => Path.Combine(BasePath, "Service");

        public static string ControlPanelManifestPath => string.Format(@"{0}\manifest.json", ControlPanelBasePath);
        public static string ControlPanelRuntimePath => string.Format(@"{0}\Runtime", ControlPanelBasePath);

        public static string ServiceManifestPath => string.Format(@"{0}\manifest.json", ServiceBasePath);
        public static string ServiceRuntimePath => string.Format(@"{0}\Runtime", ServiceBasePath);
        public static string ServiceIntervalPath => Path.Combine(BasePath, "ServiceInterval.txt");

        public static string UpdateUrl => ConfigurationManager.AppSettings.Get("UpdateUrl");
        /// <summary>
        /// UpdateUrl is joined with no separator, so it must end in a slash; if the setting is
        /// missing, the result is just manifest.json.
        /// </summary>
        public static string ManifestUrl => string.Format("{0}manifest.json", UpdateUrl);
        public static string VerbosePath => Path.Combine(BasePath, "Verbose.txt");
    }
}
