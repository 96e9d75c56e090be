/*
 * Gives ProjectUpdaterBase an AspNetCoreProjectUpdateService built from the installation folder
 * passed to the constructor, creating a new service on each CreateUpdateService call.
 */
namespace ASPxDemosUpdater {
    public class AspNetCoreProjectUpdater : ProjectUpdaterBase {

        public AspNetCoreProjectUpdater(string installationFolder) {
            InstallationFolder = installationFolder;
        }

        protected string InstallationFolder { get; private set; }

        protected override IProjectUpdateService CreateUpdateService() {
            return new AspNetCoreProjectUpdateService(InstallationFolder);
        }
    }
}
