/*
 * Entry point that hands a single EvtaRiaService to ServiceBase.Run, which blocks until the
 * service stops.
 */
using System.ServiceProcess;

namespace EvtaRia.Service.Launcher
{
	internal static class Program
    {
		private static void Main()
		{
			ServiceBase[] ServicesToRun = new ServiceBase[]
			{
			new EvtaRiaService()
			};

			ServiceBase.Run(ServicesToRun);
		}
    }
}
