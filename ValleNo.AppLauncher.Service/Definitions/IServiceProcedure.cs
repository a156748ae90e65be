/*
 * Declares the procedure a service runs, handed an event log for output.
 */
using System.Diagnostics;

namespace ValleNo.AppLauncher.Service.Definitions
{
    public interface IServiceProcedure
    {
        void Run(EventLog eventLog);
    }
}
