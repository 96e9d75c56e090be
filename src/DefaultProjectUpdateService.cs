/*
 * Fallback service that always reports itself valid, never asks for patched demos and never
 * updates, returning false.
 */
namespace ASPxDemosUpdater
{
    public sealed class DefaultProjectUpdateService : IProjectUpdateService
    {
        bool IProjectUpdateService.IsValid
        {
            get
            {
                return true;
            }
        }

        bool IProjectUpdateService.RequirePatchDemos => false;

        bool IProjectUpdateService.Update(string projectPath)
        {
            return false;
        }
    }
}
