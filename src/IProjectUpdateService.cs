/*
 * Contract for project updaters: usability check, demo-patching flag, and a per-project update
 * that returns success.
 */
namespace ASPxDemosUpdater
{
    public interface IProjectUpdateService
    {
        bool IsValid { get; }
        bool RequirePatchDemos { get; }
        bool Update(string projectPath);
    }
}
