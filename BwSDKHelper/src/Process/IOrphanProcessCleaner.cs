/*
 * Contract for killing leftover processes; OrphanProcessCleaner returns the number it confirmed
 * had exited.
 */
namespace BwSDKHelper.Process
{
    public interface IOrphanProcessCleaner
    {
        int KillOrphanedProcesses();
    }
}
