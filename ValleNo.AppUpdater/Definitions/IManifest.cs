/*
 * Minimal manifest shape: a build number compared between versions, and an archive name.
 */
namespace ValleNo.AppUpdater.Definitions
{
    public interface IManifest
    {
        int BuildNumber { get; set; }
        string Archive { get; set; }
    }
}
