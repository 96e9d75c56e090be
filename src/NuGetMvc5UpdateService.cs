/*
 * MVC 5 variant of the NuGet updater. It treats the folder registered under the NuGet\Repository
 * key as the package repository itself. Update and the interface members come from
 * NuGetUpdateService.
 */
namespace ASPxDemosUpdater
{
    using System;
    using System.Collections.Generic;

    public class NuGetMvc5UpdateService : NuGetUpdateService, IProjectUpdateService
    {
        protected override Version GetMvcVersion()
        {
            Version version;
            // Uses the repository overload that takes 5. With no match, the version stays null and
            // RequirePatchDemos is false.
            if (!this.Repository.TryGetPackageVersion(MvcProjectUtils.MvcPackageName, 5, out version))
            {
                return null;
            }
            return new Version(version.Major, version.Minor, version.Build, 0);
        }

        protected override string RepositoryPath
        {
            get
            {
                return this.LocationPath;
            }
        }

        protected override string[] LocationPathKeys
        {
            get
            {
                // Tried in this order. The first non-empty value is taken, and if its folder is
                // missing no later name is tried, so LocationPath stays null.
                return new[]
                {
                    "AspNetWebFrameworksAndTools5",
                    "WebToolsPackages",
                    "WebStackVS16",
                    "WebFormsVS16",
                    "WebStackVS17",
                    "WebFormsVS17"
                };
            }
        }

        protected override IEnumerable<string> GetRegistryFolders()
        {
            return new List<string>
                   {
                       MvcProjectUpdaterService.SoftwareRegistryKey + "\\NuGet\\Repository"
                   };
        }
    }
}
