/*
 * Holds shared MVC project constants and maps reference names to NuGet packages. Also provides
 * path and framework-version helpers and a cached check of which Visual Studio version is
 * registered. The registry scan runs once per process, and its result, even an empty one, is kept
 * in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace ASPxDemosUpdater {
    public class MvcProjectUtils {
        private static string availableVSVersion;
        public static readonly string Mvc3ProjectTypeGuid = "{E53F8FEA-EAE0-44A6-8774-FFD645390401}";
        public static readonly string Mvc4ProjectTypeGuid = "{E3E379DF-F4C6-4180-9B81-6769533ABE47}";
        public static readonly string WebAppProjectTypeGuid = "{349C5851-65DF-11DA-9384-00065B846F21}";

        public static readonly string SystemWebMvcRefName = "System.Web.Mvc";
        public static readonly string SystemWebRazorRefName = "System.Web.Razor";
        public static readonly string SystemWebPagesRefName = "System.Web.WebPages";
        public static readonly string SystemWebPagesRazorRefName = "System.Web.WebPages.Razor";
        public static readonly string SystemWebPagesDeploymentRefName = "System.Web.WebPages.Deployment";
        public static readonly string SystemWebHelpersRefName = "System.Web.Helpers";



        public static readonly string MvcPackageName = "Microsoft.AspNet.Mvc";
        public static readonly string RazorPackageName = "Microsoft.AspNet.Razor";
        public static readonly string WebPagesPackageName = "Microsoft.AspNet.WebPages";

        /// <summary>
        /// Maps release years to internal version numbers. Only the values are used, for the
        /// registry lookup.
        /// </summary>
        public static readonly Dictionary<int, string> KnownVisualStudioVersions = new Dictionary<int, string>() {
            { 2015, "14.0" },
            { 2017, "15.0" },
            { 2019, "16.0" },
            { 2022, "17.0" }
        };
        /// <summary>
        /// Four WebPages-family references share the Microsoft.AspNet.WebPages package.
        /// </summary>
        public static readonly IDictionary<string, string> RefNamePakageNameMap = new Dictionary<string, string>() {
            { SystemWebMvcRefName, MvcPackageName },
            { SystemWebRazorRefName, RazorPackageName },
            { SystemWebPagesRefName, WebPagesPackageName },
            { SystemWebPagesRazorRefName, WebPagesPackageName },
            { SystemWebPagesDeploymentRefName, WebPagesPackageName },
            { SystemWebHelpersRefName, WebPagesPackageName }
        };
        /// <summary>
        /// Both paths must be absolute. The result is relative to the source's folder. For example,
        /// C:\a\b\x.csproj to C:\a\c\y.dll gives ..\c\y.dll, with escapes such as %20 turned back
        /// into characters.
        /// </summary>
        public static string MakeRelativePath(string sourcePath, string targetPath) {
            var sourceURI = new Uri(sourcePath);
            var targetURI = new Uri(targetPath);
            return Uri.UnescapeDataString(sourceURI.MakeRelativeUri(targetURI).ToString()).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Removes every v, so v4.7.2 parses as 4.7.2. Text that cannot be parsed yields null.
        /// </summary>
        public static Version ParseTargetFramework(string version) {
            Version result = null;
            Version.TryParse(version.Replace("v", ""), out result);
            return result;
        }
        /// <summary>
        /// Null means not yet checked. An empty string means none was found, and it is cached so
        /// the registry is not scanned again.
        /// </summary>
        public static string AvailableVSVersion {
            get {
                if(availableVSVersion == null) {
                    availableVSVersion = GetAvailableVSVersion() ?? string.Empty;
                }
                return availableVSVersion;
            }
        }

        /// <summary>
        /// Returns the first version, in the dictionary's enumeration order, whose VisualStudio.DTE
        /// ProgID key exists in HKEY_CLASSES_ROOT. Each opened key is disposed.
        /// </summary>
        protected static string GetAvailableVSVersion() {
            return KnownVisualStudioVersions.Values.FirstOrDefault(v => {
                using(var key = Registry.ClassesRoot.OpenSubKey(string.Format("VisualStudio.DTE.{0}", v))) {
                    return key != null;
                }
            });
        }
    }
}
