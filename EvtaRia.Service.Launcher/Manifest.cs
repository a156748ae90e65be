/*
 * Manifest shape passed as the type argument to the launcher, meeting both the service-launcher
 * and updater manifest interfaces.
 */
using ValleNo.AppLauncher.Service.Definitions;
using ValleNo.AppUpdater.Definitions;

namespace EvtaRia.Service.Launcher
{
	public class Manifest : IServiceLauncherManifest, IManifest
	{
		public string ServiceAssembly { get; set; }
		public string ServiceProcedureType { get; set; }
		public int BuildNumber { get; set; }
		public string Archive { get; set; }
	}
}
