// Stand-in for the app that the service runs: its procedure writes one entry naming its build,
// which stubs/update-server.sh sets as the assembly's major version.
using System.Diagnostics;
using System.Reflection;

using ValleNo.AppLauncher.Service.Definitions;

namespace StandInApp
{
    public class Procedure : IServiceProcedure
    {
        public void Run(EventLog eventLog)
        {
            eventLog.WriteEntry(string.Format("Stand-in app build {0} ran", Assembly.GetExecutingAssembly().GetName().Version.Major));
        }
    }
}
