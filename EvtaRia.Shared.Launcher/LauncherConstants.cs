using C = System;
using F = System.IO;

namespace EvtaRia.Shared.Launcher
{
    public class LauncherConstants
    {
        /// <summary>
        /// Rooted under CommonApplicationData, so every user and the service resolve the same
        /// folder.
        /// </summary>
        private static string BasePath => string.Format(@"{0}\ITXpress\EvtaRia", C.Environment.GetFolderPath(C.Environment.SpecialFolder.CommonApplicationData));
        private static string ControlPanelBasePath => F.Path.Combine(BasePath, "ControlPanel");
        private static string ServiceBasePath => F.Path.Combine(BasePath, "Service");

        public static string ControlPanelManifestPath => string.Format(@"{0}\manifest.json", ControlPanelBasePath);
        public static string ControlPanelRuntimePath => string.Format(@"{0}\Runtime", ControlPanelBasePath);

        public static string ServiceManifestPath => string.Format(@"{0}\manifest.json", ServiceBasePath);
        public static string ServiceRuntimePath => string.Format(@"{0}\Runtime", ServiceBasePath);
        public static string ServiceIntervalPath => F.Path.Combine(BasePath, "ServiceInterval.txt");

        /// <summary>
        /// Read on every access. It is null when the application config has no "UpdateUrl" setting.
        /// </summary>
        public static string UpdateUrl => C.Configuration.ConfigurationManager.AppSettings.Get("UpdateUrl");
        public static string ManifestUrl => string.Format("{0}manifest.json", UpdateUrl);
        public static string VerbosePath => F.Path.Combine(LauncherConstants.BasePath, "Verbose.txt");
    }
}
