/*
 * Updates MVC projects from a local NuGet package repository found near the registered MVC
 * install. The base Update first changes the project and its Web.config files. This class then
 * copies the MVC package's assemblies into the project folder and writes the resulting package
 * list into both the project file's references and packages.config. The repository, and the MVC
 * version read from it, are created lazily and cached.
 */
namespace ASPxDemosUpdater
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class NuGetUpdateService : MvcProjectUpdaterService, IProjectUpdateService
    {
        private LocalPackageRepository repository;

        protected virtual string RepositoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(base.LocationPath))
                {
                    return null;
                }
                // Looks for a Packages folder beside the install folder, e.g. C:\A\B gives
                // C:\A\B\..\Packages. The check is repeated on every read, and the result is null
                // when the folder is absent.
                string path = Path.Combine(base.LocationPath, "..\\", "Packages");
                if (!Directory.Exists(path))
                {
                    return null;
                }
                return path;
            }
        }

        protected LocalPackageRepository Repository
        {
            get
            {
                if (this.repository == null)
                {
                    // Created on first use and reused, so the repository location is fixed by
                    // RepositoryPath at that moment.
                    this.repository = new LocalPackageRepository(this.RepositoryPath);
                }
                return this.repository;
            }
        }

        protected bool IsValid()
        {
            return !string.IsNullOrEmpty(this.RepositoryPath);
        }

        protected override bool Update(string projectFilePath)
        {
            // If the base update rejects the project or its build fails, no assemblies are copied
            // and no package files are touched.
            if (!base.Update(projectFilePath)) return false;
            var packageManager = new NuGetProjectManager(this.Repository, MvcProjectUpdaterService.GetProjectFolderPath(projectFilePath));
            packageManager.CopyPackageAssemblies(MvcProjectUtils.MvcPackageName);
            var packages = packageManager.GetPackagesToDeploy(MvcProjectUtils.MvcPackageName);
            // The project file is loaded again here rather than reusing the document the base
            // Update worked on.
            var projectFile = new ProjectFileDocument(projectFilePath);
            projectFile.UpdatePackagesReferences(this.ProjectContext, packages);
            var packagesConfig = new PackagesConfigDocument(NuGetUpdateService.GetPackagesConfigPath(projectFilePath));
            packagesConfig.Update(this.ProjectContext, packages);
            return true;
        }

        private static string GetPackagesConfigPath(string projectFilePath)
        {
            return Path.Combine(MvcProjectUpdaterService.GetProjectFolderPath(projectFilePath), "packages.config");
        }

        protected override IEnumerable<string> GetRegistryFolders()
        {
            foreach (var mvcVersion in MvcProjectUpdaterService.KnownMvcAssemblyVersion)
            {
                foreach (var studioVersion in MvcProjectUtils.KnownVisualStudioVersions.Keys)
                {
                    // Crosses MVC versions 4 then 3 with every known Visual Studio key, keeping
                    // the trailing backslash in each registry path.
                    yield return string.Format(MvcProjectUpdaterService.SoftwareRegistryKey + "\\Microsoft\\ASP.NET MVC {0}\\Visual Studio {1}\\", mvcVersion,
                        studioVersion);
                }
            }
        }

        protected override Version GetMvcVersion()
        {
            Version version;
            if (!this.Repository.TryGetPackageVersion(MvcProjectUtils.MvcPackageName, out version))
            {
                // With no MVC package the version is null, so RequirePatchDemos reports false.
                return null;
            }
            // Keeps the major version and, as the revision, the low 16 bits of the revision, e.g.
            // 4.0.40804.0 becomes 4.0.0.0.
            return new Version(version.Major, 0, 0, version.MinorRevision);
        }

        bool IProjectUpdateService.IsValid
        {
            get
            {
                // Valid only when the Packages folder exists, not merely when an install folder
                // was found.
                return this.IsValid();
            }
        }

        bool IProjectUpdateService.RequirePatchDemos => ProjectContext.MvcVersion != null;

        bool IProjectUpdateService.Update(string projectPath)
        {
            return this.Update(projectPath);
        }
    }
}
