/*
 * Resolves NuGet packages from a folder laid out as one subfolder per package, named Id.Version,
 * and picks the highest version that fits a constraint. FindPackage reads a version from the
 * folder names. It then either reuses a package already built for the same Id and Version from
 * FoundPackages, or builds a new one, picks its lib framework folder and recurses through the
 * dependencies listed in its .nuspec file. Dependency version strings are parsed into
 * NuGetVersionSpec ranges that filter the candidate folders. GetAssemblyPath turns a resolved
 * package into its lib folder path.
 */
namespace ASPxDemosUpdater {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class LocalPackageRepository {
        public LocalPackageRepository(string path) {
            this.RepositoryPath = path;
            this.FoundPackages = new HashSet<Package>();
        }

        protected string RepositoryPath { get; private set; }

        /// <summary>
        /// Every package built by FindPackage, shared across calls and across the dependency
        /// recursion; it is searched by Id and Version in TryGetPackageFromCache, since Package
        /// does not override equality.
        /// </summary>
        protected HashSet<Package> FoundPackages { get; private set; }

        /// <summary>
        /// Extracts the version part of a folder name: a number followed by two or three more
        /// separator-and-number groups, e.g. "Some.Package.17.2.5" yields "17.2.5".
        /// </summary>
        private static Regex PackageVersionRegex = new Regex(@"(\d+)(.\d+){2,3}");

        /// <summary>
        /// Checked in this order by FindTargetFwFolder, so the newest framework folder present
        /// wins.
        /// </summary>
        private static readonly IEnumerable<string> FrameworkFolders = new List<string>() { "net46", "net45", "net40" };

        /// <summary>
        /// Version constraint from a dependency entry: either an exact version or a range whose
        /// bounds are each inclusive or exclusive.
        /// </summary>
        class NuGetVersionSpec {
            public Version MinVersion { get; set; }
            public bool IsMinInclusive { get; set; }
            public Version MaxVersion { get; set; }
            public bool IsMaxInclusive { get; set; }
            public bool IsExact { get; set; }
            public bool IsValid(Version version) {
                // An exact spec compares only Major, Minor and Build, and a component the spec
                // leaves unspecified (-1) matches anything. For example, spec 17.2 has Build -1
                // and accepts 17.2.5. Revision is never checked.
                if(IsExact) {
                    if((MinVersion.Major != -1 && MinVersion.Major != version.Major) ||
                        (MinVersion.Minor != -1 && MinVersion.Minor != version.Minor) ||
                        (MinVersion.Build != -1 && MinVersion.Build != version.Build))
                        return false;
                    return true;
                }
                // A null bound leaves that side of the range open.
                if(MinVersion != null) {
                    if(IsMinInclusive) {
                        if(version < MinVersion)
                            return false;
                    } else {
                        if(version <= MinVersion)
                            return false;
                    }
                }
                if(MaxVersion != null) {
                    if(IsMaxInclusive) {
                        if(version > MaxVersion)
                            return false;
                    } else {
                        if(version >= MaxVersion)
                            return false;
                    }
                }
                return true;
            }
        }

        #region public methods
        /// <summary>
        /// A null TargetFwFolder makes Path.Combine throw ArgumentNullException before the
        /// existence check runs.
        /// </summary>
        public string GetAssemblyPath(Package package) {
            string packageFolderName = GetPackageFolderName(package.Id, package.Version);
            string fullPath = Path.Combine(RepositoryPath, packageFolderName, "lib", package.TargetFwFolder);
            if(!Directory.Exists(fullPath)) {
                throw new Exception(string.Format("The {0} package folder is not found", package.Id));
            }

            return fullPath;
        }
        #endregion

        #region protected
        /// <summary>
        /// When the package has no framework folder yet, this returns the first of net46, net45 and
        /// net40 that exists under its lib folder, or null if none does; a package that already has
        /// one gets net40.
        /// </summary>
        protected string FindTargetFwFolder(Package package) {
            string packageFolderName = GetPackageFolderName(package.Id, package.Version);
            if(string.IsNullOrEmpty(package.TargetFwFolder)) {
                return FrameworkFolders.FirstOrDefault((f) => Directory.Exists(Path.Combine(RepositoryPath, packageFolderName, "lib", f)));
            } else {
                return "net40";
            }
        }
        public bool TryGetPackageVersion(string packageId, out Version version) {
            return TryGetPackageVersion(packageId, null, out version);
        }
        /// <summary>
        /// Limits the search to one major version: majorVersion 17 gives the range 17.0 inclusive
        /// to 18.0 exclusive, so 17.2.5 qualifies and 18.0.0 does not.
        /// </summary>
        public bool TryGetPackageVersion(string packageId, int majorVersion, out Version version) {
            var spec = new NuGetVersionSpec() {
                MinVersion = new Version(majorVersion, 0), IsMinInclusive = true, MaxVersion = new Version(majorVersion + 1, 0)
            };
            return TryGetPackageVersion(packageId, spec, out version);
        }
        /// <summary>
        /// Scans every folder name and keeps those whose parsed version rebuilds the exact folder
        /// name for this packageId and fits the spec, if one is given. It returns the highest of
        /// these, or false when none match.
        /// </summary>
        bool TryGetPackageVersion(string packageId, NuGetVersionSpec versionSpec, out Version version) {
            version = null;
            var szFolderNames = GetPackageFolderNames();
            foreach(var folderName in szFolderNames) {
                Version ver;
                if(!TryParsePackageVersion(folderName, out ver))
                    continue;
                // Rejects folders of other packages that share the version, and folders whose
                // version text does not round-trip, e.g. "Some.Package.17.02.5" parses to 17.2.5
                // and no longer matches.
                if(folderName != GetPackageFolderName(packageId, ver))
                    continue;
                if(versionSpec != null) {
                    if(!versionSpec.IsValid(ver))
                        continue;
                }
                if(version == null || ver > version)
                    version = ver;
            }
            return version != null;
        }
        public Package FindPackage(string packageId) {
            return FindPackage(packageId, null);
        }
        /// <summary>
        /// Returns null when the repository folder is missing or no version fits.
        /// </summary>
        Package FindPackage(string packageId, NuGetVersionSpec versionSpec) {
            if(!IsValid())
                return null;
            Version version;
            if(!TryGetPackageVersion(packageId, versionSpec, out version))
                return null;
            Package package;
            if(TryGetPackageFromCache(packageId, version, out package)) {
                return package;
            }

            package = new Package();
            package.Id = packageId;
            package.Version = version;
            package.TargetFwFolder = FindTargetFwFolder(package);

            // The package is registered before its dependencies are resolved, so a dependency that
            // leads back to it finds it in the cache instead of recursing again.
            FoundPackages.Add(package);
            package.Dependecies.AddRange(GetDependencies(package));
            return package;
        }
        /// <summary>
        /// Reads Id.Version/Id.Version.nuspec and resolves each dependency recursively. Entries
        /// without an id, with a version spec that does not parse, or with no matching local folder
        /// are dropped, and a missing .nuspec gives an empty list.
        /// </summary>
        List<Package> GetDependencies(Package package) {
            var result = new List<Package>();
            string fullFolderName = package.Id + "." + package.Version;
            string nuspecFilePath = Path.Combine(RepositoryPath, fullFolderName, string.Format("{0}.nuspec", fullFolderName));
            if(File.Exists(nuspecFilePath)) {
                var nuspec = new NuspecDocument(nuspecFilePath);
                // The items are anonymous objects, hence the dynamic access to Id and Version.
                foreach(dynamic dependecy in nuspec.GetDependeciesInfo()) {
                    if(string.IsNullOrEmpty(dependecy.Id))
                        continue;
                    NuGetVersionSpec versionSpec;
                    if(!TryParseVersionSpec(dependecy.Version, out versionSpec))
                        continue;
                    var p = FindPackage(dependecy.Id, versionSpec);
                    if(p != null)
                        result.Add(p);
                }
            }
            return result;
        }
        bool TryGetPackageFromCache(string packageId, Version version, out Package package) {
            package = FoundPackages.FirstOrDefault(p => p.Id == packageId && p.Version == version);
            return package != null;
        }
        static string GetPackageFolderName(string packageId, Version version) {
            return string.Format("{0}.{1}", packageId, version);
        }
        static bool TryParsePackageVersion(string folderName, out Version version) {
            version = null;
            var match = PackageVersionRegex.Match(folderName);
            if(!match.Success)
                return false;
            return Version.TryParse(match.Value, out version);
        }
        /// <summary>
        /// An empty value returns true with a null spec, meaning any version, and a bare version
        /// becomes an exact spec. Otherwise the value must be a bracketed pair such as
        /// "[17.2,18.0)", where '[' and ']' mark inclusive bounds and '(' and ')' exclusive ones.
        /// Both bounds must parse, so "[17.2,)" or "[17.2]" returns false.
        /// </summary>
        static bool TryParseVersionSpec(string value, out NuGetVersionSpec result) {
            result = null;
            if(string.IsNullOrEmpty(value))
                return true;
            Version version;
            if(Version.TryParse(value, out version)) {
                result = new NuGetVersionSpec() {
                    IsExact = true, MinVersion = version, IsMinInclusive = true
                };
                return true;
            }

            char first = value.First();
            char last = value.Last();
            switch(first) {
                case '(':
                case '[':
                    switch(last) {
                        case ')':
                        case ']':
                            break;
                        default:
                            return false;
                    }
                    break;
                default:
                    return false;
            }
            // Strips the enclosing brackets: "[17.2,18.0)" becomes "17.2,18.0".
            value = value.Remove(value.Length - 1).Remove(0, 1);

            result = new NuGetVersionSpec();
            result.IsMinInclusive = first == '[';
            result.IsMaxInclusive = last == ']';

            string[] versions = value.Split(new char[] { ',' });
            if(versions.Length == 2) {
                Version verMin;
                if(Version.TryParse(versions[0], out verMin))
                    result.MinVersion = verMin;
                Version verMax;
                if(Version.TryParse(versions[1], out verMax))
                    result.MaxVersion = verMax;
            }

            return result.MinVersion != null && result.MaxVersion != null;
        }

        protected bool IsValid() {
            return Directory.Exists(RepositoryPath);
        }

        protected IEnumerable<string> GetPackageFolderNames() {
            if(!Directory.Exists(RepositoryPath))
                return Enumerable.Empty<string>();
            // Yields bare folder names rather than full paths, which is what the version parsing
            // and the name comparison expect.
            return Directory.EnumerateDirectories(RepositoryPath).Select(p => Path.GetFileName(p));
        }
        #endregion
    }
    public class Package {
        public Package() {
            Dependecies = new List<Package>();
        }
        public string Id { get; set; }
        public Version Version { get; set; }
        public List<Package> Dependecies { get; private set; }

        public string TargetFwFolder { get; set; }

        /// <summary>
        /// Formats as Id.Version, the same form as a package folder name; without an Id it falls
        /// back to the type name.
        /// </summary>
        public override string ToString() {
            if(string.IsNullOrEmpty(Id)) {
                return base.ToString();
            }
            string result = Id;
            if(Version != null) {
                result = result + "." + Version;
            }
            return result;
        }
    }
}
