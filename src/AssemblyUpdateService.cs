/*
 * Finds an MVC 4 or MVC 3 runtime install through the registry and reads the MVC version from the
 * System.Web.Mvc.dll in its Assemblies folder. The inherited Update does the project work.
 */
namespace ASPxDemosUpdater
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public class AssemblyUpdateService : MvcProjectUpdaterService, IProjectUpdateService
    {
        private const string MvcAssemblyName = "System.Web.Mvc";

        protected override IEnumerable<string> GetRegistryFolders()
        {
            // Yields the MVC 4 runtime key before the MVC 3 key. The base constructor keeps the
            // first one whose InstallPath names an existing folder.
            return KnownMvcAssemblyVersion.Select((v) => string.Format(MvcProjectUpdaterService.SoftwareRegistryKey + "\\Microsoft\\ASP.NET MVC {0}\\Runtime", v));
        }

        protected override Version GetMvcVersion()
        {
            if (string.IsNullOrEmpty(base.LocationPath))
            {
                return null;
            }
            var locationInfo = new DirectoryInfo(base.LocationPath);
            if (!locationInfo.Exists)
            {
                return null;
            }
            Version mvcVersion = null;
            var mvcFile = locationInfo.GetDirectories("Assemblies").Select((dir) => dir.GetFiles("System.Web.Mvc.dll").FirstOrDefault()).FirstOrDefault((fi) => fi != null);
            if (mvcFile != null)
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(mvcFile.FullName);
                // Keeps the file's major and private parts, e.g. file version 3.0.20105.1 becomes
                // 3.0.0.1.
                mvcVersion = new Version(fileVersionInfo.FileMajorPart, 0, 0, fileVersionInfo.FilePrivatePart);
            }
            return mvcVersion;
        }

        bool IProjectUpdateService.IsValid
        {
            get
            {
                // LocationPath is either null or a folder that existed at construction, so this is
                // true only when a registry folder was found.
                return !string.IsNullOrEmpty(base.LocationPath);
            }
        }

        /// <summary>
        /// Reading ProjectContext runs GetMvcVersion once and caches the result. A missing DLL
        /// leaves the version null and this false.
        /// </summary>
        bool IProjectUpdateService.RequirePatchDemos => ProjectContext.MvcVersion != null;

        bool IProjectUpdateService.Update(string projectPath)
        {
            return this.Update(projectPath);
        }
    }
}
