/*
 * Copies the assemblies of a package, and of everything it depends on, into the project's bin
 * folder. CopyPackageAssemblies looks the id up in the local repository. The static
 * GetPackagesToDeploy walks the dependency tree depth-first into a flat list. DeployPackage then
 * copies each package's .dll files across, creating bin if needed and overwriting files already
 * there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASPxDemosUpdater {
    public class NuGetProjectManager {
        public NuGetProjectManager(LocalPackageRepository repository, string projectPath) {
            this.Repository = repository;
            this.ProjectPath = projectPath;
        }
        protected LocalPackageRepository Repository { get; private set; }
        protected string ProjectPath { get; private set; }
        protected string ProjectAssemblyFolder {
            get { return Path.Combine(this.ProjectPath, "bin"); }
        }
        public void CopyPackageAssemblies(string packageId) {
            IEnumerable<Package> packageToDeploy = GetPackagesToDeploy(packageId);
            foreach (Package package in packageToDeploy) {
                DeployPackage(package);
            }
        }
        /// <summary>
        /// An id not found in the repository yields an empty list, so nothing is copied.
        /// </summary>
        public IEnumerable<Package> GetPackagesToDeploy(string packageId) {
            List<Package> modulesToDeploy = new List<Package>();
            Package package = Repository.FindPackage(packageId);
            if (package != null) {
                modulesToDeploy.AddRange(GetPackagesToDeploy(package));
            }
            return modulesToDeploy;
        }
        void DeployPackage(Package package) {
            // Only top-level .dll files of the package's assembly folder are taken; subfolders and
            // other file types are ignored.
            IEnumerable<string> dlls = Directory.EnumerateFiles(Repository.GetAssemblyPath(package), "*.dll");
            if (!Directory.Exists(ProjectAssemblyFolder)) {
                Directory.CreateDirectory(this.ProjectAssemblyFolder);
            }
            foreach (string dll in dlls) {
                File.Copy(dll, Path.Combine(this.ProjectAssemblyFolder, Path.GetFileName(dll)), true);
            }
        }
        /// <summary>
        /// The package comes first, then each dependency's subtree; Distinct drops packages reached
        /// through several paths, using Package's equality. E.g. A depending on B and C, which both
        /// depend on D, gives A, B, D, C.
        /// </summary>
        static IEnumerable<Package> GetPackagesToDeploy(Package package) {
            List<Package> modulesToDeploy = new List<Package>();
            modulesToDeploy.Add(package);
            foreach (Package dependency in package.Dependecies) {
                modulesToDeploy.AddRange(GetPackagesToDeploy(dependency));
            }
            return modulesToDeploy.Distinct();
        }
    }
}
