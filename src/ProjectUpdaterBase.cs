/*
 * Base for project updaters: the subclass's CreateUpdateService supplies the update service, which
 * is created once on first use and then shared by IsUpdateRequired and UpdateProject.
 */
namespace ASPxDemosUpdater {
    public abstract class ProjectUpdaterBase {
        protected abstract IProjectUpdateService CreateUpdateService();
        public bool UpdateProject(string projectPath) {
            return UpdateService.Update(projectPath);
        }
        public bool IsUpdateRequired => UpdateService.IsValid && UpdateService.RequirePatchDemos;
        IProjectUpdateService updateService;
        protected IProjectUpdateService UpdateService {
            get {
                if(updateService == null) {
                    updateService = CreateUpdateService();
                }
                return updateService;
            }
        }
    }
}
