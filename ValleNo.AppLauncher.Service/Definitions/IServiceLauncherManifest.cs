/*
 * Declares the two manifest values that locate the service's procedure.
 */
namespace ValleNo.AppLauncher.Service.Definitions
{
    public interface IServiceLauncherManifest
    {
        string ServiceAssembly { get; set; }
        string ServiceProcedureType { get; set; }
    }
}
