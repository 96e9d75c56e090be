/*
 * Base for MVC updaters. The constructor resolves an install folder from registry values, and the
 * MVC version a subclass derives from that folder is computed once, on first use, into a shared
 * context. Update checks for an MVC 5 web project and updates the project file. It then patches
 * the root Web.config, followed by the Views and per-area Views configs. It builds the project
 * only when the project's target framework differs from the context's.
 */
namespace ASPxDemosUpdater
{
    using Microsoft.Build.Execution;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public abstract class MvcProjectUpdaterService
    {
        private MvcProjectContext projectContext;

        public MvcProjectUpdaterService()
        {
            // GetLocationPath calls the overridable GetRegistryFolders and LocationPathKeys before
            // any subclass constructor body has run, so overrides must not rely on subclass
            // instance fields.
            this.LocationPath = this.GetLocationPath();
        }

        protected static string SoftwareRegistryKey
        {
            get
            {
                if (!Environment.Is64BitProcess)
                {
                    return "HKEY_LOCAL_MACHINE\\Software";
                }
                // A 64-bit process reads the Wow6432Node branch, where 32-bit installers register.
                return "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node";
            }
        }

        protected virtual string[] LocationPathKeys
        {
            get
            {
                return new[] { "InstallPath" };
            }
        }

        protected string LocationPath { get; private set; }

        protected MvcProjectContext ProjectContext
        {
            get
            {
                // Built once, even when the version is null, so an install added later is not seen
                // by this instance.
                if (this.projectContext == null)
                {
                    var version = GetMvcVersion();
                    this.projectContext = new MvcProjectContext(version);
                }
                return this.projectContext;
            }
        }

        protected abstract IEnumerable<string> GetRegistryFolders();

        protected abstract Version GetMvcVersion();

        protected virtual bool Update(string projectFilePath)
        {
            if (!File.Exists(projectFilePath)) return false;
            var projectFile = new ProjectFileDocument(projectFilePath);
            if (!projectFile.IsMvc5WebProject()) return false;
            // Read before projectFile.Update so the final comparison sees the framework the
            // project originally had.
            var tfmVersion = projectFile.GetTargetFramework();
            projectFile.Update(this.ProjectContext);
            this.PatchWebConfig(GetWebConfigPath(projectFilePath), false);
            foreach (var internalConfig in GetInternalWebConfigPathCollection(projectFilePath))
            {
                this.PatchWebConfig(internalConfig, true);
            }

            // An unchanged target framework counts as success without building; otherwise the
            // build result decides.
            return tfmVersion == ProjectContext.TargetFramework || BuildProject(projectFilePath);
        }

        protected bool BuildProject(string projectFilePath)
        {
            try
            {
                // Runs the Build target with VSToolsPath blanked and LangVersion 5. Any exception
                // is swallowed and reported as false.
                var buildProperties = new Dictionary<string, string>() { { "VSToolsPath", string.Empty }, { "LangVersion", "5" } };
                var requestItem = new BuildRequestData(projectFilePath, buildProperties, null, new string[] { "Build" }, null);
                var param = new BuildParameters();
                var buildResult = BuildManager.DefaultBuildManager.Build(param, requestItem);
                return buildResult.OverallResult == BuildResultCode.Success;
            }
            catch
            {
                //error
            }
            return false;
        }

        protected void PatchWebConfig(string webConfigPath, bool isInternal)
        {
            // Missing configs are skipped silently, so callers may pass Views and area paths that
            // do not exist.
            if (File.Exists(webConfigPath))
            {
                var webConfig = new WebConfigDocument(webConfigPath);
                webConfig.Internal = isInternal;
                webConfig.Update(this.ProjectContext);
            }
        }

        protected static string GetProjectFolderPath(string projectFilePath)
        {
            return Path.GetDirectoryName(projectFilePath);
        }

        private static string GetWebConfigPath(string projectFilePath)
        {
            return Path.Combine(GetProjectFolderPath(projectFilePath), "Web.config");
        }

        private static IEnumerable<string> GetInternalWebConfigPathCollection(string projectFilePath)
        {
            var result = new List<string>();
            result.Add(GetInternalWebConfigPath(projectFilePath));
            result.AddRange(GetAreasWebConfigPaths(projectFilePath));
            return result;
        }

        private static string GetInternalWebConfigPath(string projectFilePath)
        {
            return Path.Combine(GetProjectFolderPath(projectFilePath), "Views", "Web.config");
        }

        private static IEnumerable<string> GetAreasWebConfigPaths(string projectFilePath)
        {
            var result = new List<string>();
            var areasDirectory = Path.Combine(GetProjectFolderPath(projectFilePath), "Areas");
            if (Directory.Exists(areasDirectory))
            {
                // Gives one path per immediate subdirectory of Areas, e.g. Areas\Admin gives
                // Areas\Admin\Views\Web.config, whether or not that file exists.
                result.AddRange(Directory.GetDirectories(areasDirectory).Select((f) => Path.Combine(f, "Views", "Web.config")));
            }
            return result;
        }

        private string GetLocationPath()
        {
            foreach (var path in this.GetRegistryFolders())
            {
                try
                {
                    // Value names are tried in LocationPathKeys order and the first non-empty
                    // string wins. Registry.GetValue gives null for a missing key.
                    var locationPath = this.LocationPathKeys.Select((k) => Registry.GetValue(path, k, null) as string).FirstOrDefault((v) => !string.IsNullOrEmpty(v));
                    var fullPath = !string.IsNullOrEmpty(locationPath) ? locationPath : string.Empty;
                    // Directory.Exists is false for the empty string, so a registry folder with no
                    // usable value falls through to the next one. Registry errors are skipped the
                    // same way, and null means none matched.
                    if (Directory.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
                catch
                {
                    //skip
                }
            }
            return null;
        }

        /// <summary>
        /// The order matters: MVC 4 registry folders are probed before MVC 3.
        /// </summary>
        protected static readonly Int32[] KnownMvcAssemblyVersion = new[] { 4, 3 };
    }
}
