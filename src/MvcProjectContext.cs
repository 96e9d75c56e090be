/*
 * Derives every version-dependent setting from one MVC version. The WebPages, WebHelpers and
 * project GUID values are looked up by major version, so any major other than 3, 4 or 5 throws
 * KeyNotFoundException. Tools version follows the Visual Studio version found by MvcProjectUtils.
 */
using System;
using System.Collections.Generic;

namespace ASPxDemosUpdater {
    public class MvcProjectContext {
        public MvcProjectContext(Version mvcVersion) {
            MvcVersion = mvcVersion;
        }

        public Version MvcVersion { get; private set; }

        public Version WebPagesVersion { get { return WebPagesVersionsMap[MvcVersion.Major]; } }

        public Version WebHelpersVersion { get { return WebHelpersVersionsMap[MvcVersion.Major]; } }

        /// <summary>
        /// Empty for MVC 4 and 5. Only MVC 3 has a project type GUID here.
        /// </summary>
        public string ProjectGuid { get { return ProjectdGuidMap[MvcVersion.Major]; } }

        public Version TargetFramework {
            get {
                if(IsMvc5)
                    return new Version(4, 7, 2);
                return new Version(4, 0);
            }
        }

        public string PackageTargetFramework {
            get {
                // Two parts are used below 4.5 and three parts otherwise, with the dots removed.
                // For example, 4.7.2 gives net472 and 4.0 gives net40.
                return "net" + TargetFramework.ToString(TargetFramework < new Version(4, 5) ? 2 : 3).Replace(".", "");
            }
        }

        public bool IsMvc5 { get { return MvcVersion.Major == 5; } }

        /// <summary>
        /// Null when no Visual Studio was detected. Every version MvcProjectUtils can report is a
        /// key here, and 11.0 maps to 4.0.
        /// </summary>
        public string ToolsVersion {
            get {
                string vsVersion = MvcProjectUtils.AvailableVSVersion;
                if(string.IsNullOrEmpty(vsVersion))
                    return null;
                return ToolsVersionByVsVersion[vsVersion];
            }
        }

        static readonly IDictionary<int, Version> WebPagesVersionsMap = new Dictionary<int, Version>() {
            { 3, new Version(1, 0, 0, 0) },
            { 4, new Version(2, 0, 0, 0) },
            { 5, new Version(3, 0, 0, 0) }
        };

        static readonly IDictionary<int, Version> WebHelpersVersionsMap = new Dictionary<int, Version>() {
            { 3, new Version(1, 0, 0, 0) },
            { 4, new Version(2, 0, 0, 0) },
            { 5, new Version(3, 0, 0, 0) }
        };

        static readonly IDictionary<int, string> ProjectdGuidMap = new Dictionary<int, string>() {
            { 3, MvcProjectUtils.Mvc3ProjectTypeGuid },
            { 4, string.Empty },
            { 5, string.Empty }
        };

        static readonly IDictionary<string, string> ToolsVersionByVsVersion = new Dictionary<string, string>() {
            { "11.0", "4.0" },
            { "12.0", "12.0" },
            { "14.0", "14.0" },
            { "15.0", "15.0" },
            { "16.0", "16.0" },
            { "17.0", "17.0" }
        };
    }
}
