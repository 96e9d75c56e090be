/*
 * Edits an MSBuild project file to retarget its MVC and Web Pages references, and answers a few
 * questions about the project's type. Update runs UpdateCore on this project. It then finds the
 * solution listed among this project's Content items and loads every .csproj in it that has a
 * ProjectReference to this project's ProjectGuid. Each of those gets UpdateCore as a dependent
 * whose master is this document. A master gets reference versions plus project-type GUID,
 * web-application targets Import and ToolsVersion changes; a dependent gets only reference
 * versions, with HintPaths pointed at the master's bin folder. UpdatePackagesReferences separately
 * points reference HintPaths into the solution's packages folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ASPxDemosUpdater {
    public class ProjectFileDocument : DemoFileDocument {
        /// <summary>
        /// Cache for ProjectGUID; an empty string means the file has no ProjectGuid and is cached
        /// like any other value.
        /// </summary>
        private string projectGUID;

        public ProjectFileDocument(string path) : this(path, null) {
        }
        /// <summary>
        /// A non-null master marks this document as a dependent project; Update creates such
        /// instances for projects in the same solution that reference the master.
        /// </summary>
        public ProjectFileDocument(string path, ProjectFileDocument masterProjectDocument)
            : base(path) {

            this.MasterProjectDocument = masterProjectDocument;
        }

        internal ProjectFileDocument(XmlDocument document) : base(document) { }

        protected ProjectFileDocument MasterProjectDocument { get; private set; }
        protected bool IsDependentProject {
            get { return MasterProjectDocument != null;}
        }
        protected string ProjectGUID {
            get {
                if(projectGUID == null) {
                    projectGUID = GetProjectGUID();
                }
                return projectGUID;
            }
        }
        private string GetProjectGUID() {
            XmlNode node = this.Document.GetElementsByTagName("ProjectGuid")
                                        .OfType<XmlNode>().FirstOrDefault();
            // Uses the first ProjectGuid element, trimmed; a missing or empty one gives
            // string.Empty, which turns off dependent-project matching.
            if(node == null || string.IsNullOrEmpty(node.InnerText)) return string.Empty;
            return node.InnerText.Trim();
        }
        /// <summary>
        /// Null when there is no TargetFrameworkVersion element; otherwise its text goes through
        /// MvcProjectUtils.ParseTargetFramework.
        /// </summary>
        public Version GetTargetFramework() {
            Version targetFramework = null;
            XmlNode targetFrameworkNode = GetTargetFrameworkNode();
            if(targetFrameworkNode != null && targetFrameworkNode.InnerText != null) {
                targetFramework = MvcProjectUtils.ParseTargetFramework(targetFrameworkNode.InnerText);
            }
            return targetFramework;
        }
        public bool IsMvc5WebProject() {
            IEnumerable<XmlNode> references = Document.GetElementsByTagName("Reference").OfType<XmlNode>();
            XmlNode mvcReferenceNode = references.FirstOrDefault(n => n.Attributes["Include"] != null && n.Attributes["Include"].Value.StartsWith("System.Web.Mvc"));
            bool isMvc5 = mvcReferenceNode != null && mvcReferenceNode.Attributes["Include"].Value.ToLower().Contains("version=5");
            // The project must also list the web application type GUID among its ProjectTypeGuids,
            // compared without case; entries are compared exactly as split, untrimmed.
            return isMvc5 && GetProjectTypeGuids().Contains(MvcProjectUtils.WebAppProjectTypeGuid, StringComparer.OrdinalIgnoreCase);
        }
        public bool IsAspNetCoreProject() {
            XmlNodeList projetNodes = Document.GetElementsByTagName("Project");
            // Tests the first Project element in document order, which is the root when the root
            // is a Project element.
            if(projetNodes.Count == 0 || projetNodes[0].Name != "Project") return false;
            
            // The answer rests on the Sdk attribute alone: true only for the web SDK name,
            // ignoring case; another SDK, or no Sdk attribute, gives false.
            foreach (XmlAttribute attr in projetNodes[0].Attributes) {
                if(string.Equals(attr.Name, "Sdk", StringComparison.InvariantCultureIgnoreCase))
                    return string.Equals(attr.Value, "Microsoft.NET.Sdk.Web", StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }
        public bool IsRequiresDevExtreme() {
            IEnumerable<XmlNode> references = Document.GetElementsByTagName("PackageReference").OfType<XmlNode>();
            // True when some PackageReference Include starts, case-sensitively, with a fixed
            // package-id prefix; classic Reference items are not considered.
            XmlNode devExtremeNode = references.FirstOrDefault(n => n.Attributes["Include"] != null && n.Attributes["Include"].Value.StartsWith("DevExtreme.AspNet.Core"));
            return devExtremeNode != null;
        }
        protected string[] GetProjectTypeGuids() {
            XmlNode typeGuidsNode = GetProjectTypeGuidNode();
            // No ProjectTypeGuids element, or empty text, yields an empty array.
            if (typeGuidsNode == null || string.IsNullOrEmpty(typeGuidsNode.InnerText)) return new string[0];
            return typeGuidsNode.InnerText.Split(new char[] { ';' });
        }
        private XmlNode GetProjectTypeGuidNode() {
            XmlNodeList typeGuids = this.Document.GetElementsByTagName("ProjectTypeGuids");
            if (typeGuids.Count <= 0) return null;
            return typeGuids[0];
        }
        public void UpdatePackagesReferences(MvcProjectContext projectContext, IEnumerable<Package> packages) {
            this.UpdatePackagesReferences(projectContext, packages, GetPackagesDirPath());
        }
        /// <summary>
        /// Looks for a .sln first in the project folder, then in its parent; the first folder that
        /// has one hosts packages, otherwise the project folder does. E.g. a project in C:\s\Web
        /// with C:\s\App.sln gives C:\s\packages. That path is passed to
        /// MvcProjectUtils.MakeRelativePath with C:\s\Web\ as the base.
        /// </summary>
        protected string GetPackagesDirPath() {
            string packagesDir = Path.GetDirectoryName(DocumentPath);
            string packagesParentDir = packagesDir;
            IEnumerable<string> possibleParentDirs = new string[]{ packagesDir, Directory.GetParent(packagesDir).ToString() };
            string solutionParentDir = possibleParentDirs.FirstOrDefault(p => {
                return Directory.Exists(p) && Directory.GetFiles(p, "*.sln", SearchOption.TopDirectoryOnly).Length > 0;
            });
            if (solutionParentDir != null) {
                packagesParentDir = solutionParentDir;
            }
            packagesParentDir = Path.Combine(packagesParentDir, "packages");
            return MvcProjectUtils.MakeRelativePath(packagesDir + Path.DirectorySeparatorChar, packagesParentDir);
        }
        /// <summary>
        /// The packages list must hold a package for each package name mapped from the six
        /// reference names, because building the hint-path map calls First, which throws otherwise.
        /// Matching references keep their Include. An existing HintPath gets the new path and any
        /// Private child is removed; a missing HintPath is not added.
        /// </summary>
        protected internal void UpdatePackagesReferences(MvcProjectContext projectContext, IEnumerable<Package> packages, string packagesDir) {
            IDictionary<string, string> hintPathInfo = CreateUpgrageHintPathInfo(projectContext, packages, packagesDir);
            XmlNodeList references = this.Document.GetElementsByTagName("Reference");
            foreach (XmlNode refElem in references) {
                XmlAttribute attribute = refElem.Attributes["Include"];
                if (attribute != null && !string.IsNullOrEmpty(attribute.Value)) {
                    // Key matching is a case-insensitive prefix test on Include, taking the first
                    // key in the dictionary's enumeration that fits.
                    string refName = hintPathInfo.Keys.FirstOrDefault(k => attribute.Value.StartsWith(k, StringComparison.InvariantCultureIgnoreCase));
                    if (!string.IsNullOrEmpty(refName)) {
                        XmlNode hintPathNode = refElem.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => string.Equals(n.Name, "HintPath", StringComparison.InvariantCultureIgnoreCase));
                        if (hintPathNode != null) {
                            hintPathNode.InnerText = hintPathInfo[refName];
                        }
                        XmlNode privateNode = refElem.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => string.Equals(n.Name, "Private", StringComparison.InvariantCultureIgnoreCase));
                        if(privateNode != null) {
                            refElem.RemoveChild(privateNode);
                        }
                    }
                }
            }
            this.Save();
        }
        /// <summary>
        /// Dependents are updated after the master, and each is saved by its own UpdateCore; their
        /// hint paths are built from the master's DocumentPath.
        /// </summary>
        public override void Update(MvcProjectContext projectContext) {
            this.UpdateCore(projectContext);
            foreach (ProjectFileDocument dependentProject in GetDependentProjects()) {
                dependentProject.UpdateCore(projectContext);
            }
        }
        /// <summary>
        /// Dependents get only reference changes; project-type GUIDs, the targets Import and
        /// ToolsVersion are changed only in the master. The single Save at the end writes all edits
        /// of this pass.
        /// </summary>
        protected void UpdateCore(MvcProjectContext projectContext) {
            UpdateReferences(projectContext);
            if (!IsDependentProject) {
                UpdateProjectGuid(projectContext);
                UpdateWebAplicationTargetPath();
                UpdateToolsVersion(projectContext);
            }
            this.Save();
        }
        /// <summary>
        /// Empty when no solution is listed among the Content items or the listed file doesn't
        /// exist.
        /// </summary>
        private IEnumerable<ProjectFileDocument> GetDependentProjects() {
            List<ProjectFileDocument> dependentProjects = new List<ProjectFileDocument>();
            string solutionPath = this.FindIncludedSolutionPath();
            if (!string.IsNullOrEmpty(solutionPath) && File.Exists(solutionPath)) {
                List<string> projectPaths = GetIncludedProjectsPaths(solutionPath);
                dependentProjects.AddRange(GetDependentProjectsCore(solutionPath, projectPaths));
            }
            return dependentProjects;
        }
        private string FindIncludedSolutionPath() {
            string solutionPath = string.Empty;
            // The solution is found through the project's own Content items: the first Include
            // containing ".sln" in any case, taken relative to the project folder.
            IEnumerable<XmlNode> contentItems = this.Document.GetElementsByTagName("Content").OfType<XmlNode>();
            foreach (XmlNode node in contentItems) {
                XmlAttribute attribute = node.Attributes["Include"];
                if (attribute != null && attribute.Value != null && attribute.Value.ToLower().Contains(".sln")) {
                    solutionPath = attribute.Value;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(solutionPath)) {
                solutionPath = Path.Combine(Path.GetDirectoryName(this.DocumentPath), solutionPath);
            }
            return solutionPath;
        }
        private static List<string> GetIncludedProjectsPaths(string solutionPath) {
            string fileContent = File.ReadAllText(solutionPath);
            // Group 2 captures the quoted path of each solution Project entry ending in .csproj;
            // other project kinds are not returned.
            Regex rg = new Regex(@"Project\(""\{[\w-]*\}""\) = ""([\w _]*.*)"", ""(.*\.csproj)""");
            IEnumerable<Match> matches = rg.Matches(fileContent).OfType<Match>();
            return matches.Select(x => x.Groups[2].Value).ToList();
        }
        private IEnumerable<ProjectFileDocument> GetDependentProjectsCore(string solutionPath, List<string> projectsPaths) {
            List<ProjectFileDocument> dependentProjects = new List<ProjectFileDocument>();
            for (int i = 0; i < projectsPaths.Count; i++) {
                // Solution entries are relative to the solution folder; entries whose file doesn't
                // exist are skipped.
                string projectPath = Path.Combine(Path.GetDirectoryName(solutionPath), projectsPaths[i]);
                if (File.Exists(projectPath) && this.GetIsDependentProject(projectPath)) {
                    dependentProjects.Add(new ProjectFileDocument(projectPath, this));
                }
            }
            return dependentProjects;
        }
        /// <summary>
        /// Loads the candidate into a separate XmlDocument only to read its ProjectReference items.
        /// The candidate counts as dependent when any item's Project child equals this ProjectGUID,
        /// ignoring case; an empty ProjectGUID makes every candidate non-dependent.
        /// </summary>
        private bool GetIsDependentProject(string projectFilePath) {
            XmlDocument doc = new XmlDocument();
            doc.Load(projectFilePath);
            IEnumerable<XmlElement> references = doc.GetElementsByTagName("ProjectReference").OfType<XmlElement>();
            foreach (XmlElement node in references) {
                XmlNode idNode = node.GetElementsByTagName("Project").OfType<XmlNode>().FirstOrDefault();
                if (idNode != null && !string.IsNullOrEmpty(idNode.InnerText) && !string.IsNullOrEmpty(ProjectGUID)) {
                    if (string.Equals(idNode.InnerText, ProjectGUID, StringComparison.InvariantCultureIgnoreCase)) {
                        return true;
                    }
                }
            }
            return false;
        }
        protected void UpdateReferences(MvcProjectContext projectContext) {
            IDictionary<string, Version> referencesVersions = this.CreateUpgrageReferencesVersionsInfo(projectContext);
            IList<string> referencesToRemove = this.GetReferencesToRemove(projectContext);
            // Removals wait until after the loop because the Reference list from
            // GetElementsByTagName is live, and removing nodes during enumeration would shift it.
            List<XmlNode> nodesToRemove = new List<XmlNode>();
            XmlNodeList references = Document.GetElementsByTagName("Reference");
            foreach (XmlNode node in references) {
                XmlAttribute attribute = node.Attributes["Include"];
                if (attribute != null && !string.IsNullOrEmpty(attribute.Value)) {
                    // Removal takes priority over a version update; both use a case-sensitive
                    // prefix test on Include.
                    if (referencesToRemove.Any(r => attribute.Value.StartsWith(r))) {
                        nodesToRemove.Add(node);
                    } else {
                        string refName = referencesVersions.Keys.FirstOrDefault(k => attribute.Value.StartsWith(k));
                        if (!string.IsNullOrEmpty(refName)) {
                            attribute.Value = UpdateVersion(attribute.Value, referencesVersions[refName]);
                            // Only dependents retarget HintPath, to the master's bin folder.
                            if (this.IsDependentProject)
                                this.UpdateHintPath(refName, node as XmlElement);
                        }
                        // Runs for every kept reference with an Include, matched or not, so the
                        // Mvc5 suffix is stripped whenever the target isn't MVC5.
                        attribute.Value = UpdateAssemblyName(attribute.Value, projectContext);
                    }
                }
            }
            foreach (XmlNode node in nodesToRemove) {
                node.ParentNode.RemoveChild(node);
            }
        }
        internal static string UpdateVersion(string referenceString, Version newVersion) {
            string result;
            Regex versionRegex = new Regex(@"(\d+)(.\d+){3}");
            if (versionRegex.IsMatch(referenceString)) {
                result = versionRegex.Replace(referenceString, newVersion.ToString(4));
            } else {
                result = string.Format("{0}, Version={1}", referenceString, newVersion.ToString(4));
            }
            return result;
        }
        /// <summary>
        /// No ProjectTypeGuids element means nothing changes, including the MVC 4 node.
        /// </summary>
        protected void UpdateProjectGuid(MvcProjectContext projectContext) {
            XmlNode typeGuidsNode = GetProjectTypeGuidNode();
            if (typeGuidsNode == null) return;
            // Prepends the context GUID unless it is already present, ignoring case: "{A};{B}"
            // with "{C}" becomes "{C};{A};{B}". An empty element gives "{C};", which the next line
            // trims to "{C}".
            if (!string.IsNullOrEmpty(projectContext.ProjectGuid) && !typeGuidsNode.InnerText.ToLower().Contains(projectContext.ProjectGuid.ToLower())) {
                typeGuidsNode.InnerText = typeGuidsNode.InnerText.Insert(0, string.Format("{0};", projectContext.ProjectGuid));
            }
            // Trims separators at both ends and collapses doubled ';' in one pass, so a run of
            // three becomes two.
            typeGuidsNode.InnerText = typeGuidsNode.InnerText.Trim(new char[] { ';' }).Replace(";;", ";");
            // For an MVC 4 target, the first child of the embedded Project template is imported
            // and placed right after ProjectTypeGuids.
            if (projectContext.MvcVersion.Major == 4) {
                XmlNode mvc4Node = Document.ImportNode(GetMvc4ProjectGuidNode(), true);
                typeGuidsNode.ParentNode.InsertAfter(mvc4Node.FirstChild, typeGuidsNode);
            }
        }
        /// <summary>
        /// Only an existing HintPath is rewritten. The new value is the master's
        /// bin\&lt;assemblyName&gt;.dll, passed through MvcProjectUtils.MakeRelativePath with this
        /// project's folder and a trailing separator as the base.
        /// </summary>
        private void UpdateHintPath(string assemblyName, XmlElement referenceElement) {
            if (referenceElement == null) return;
            XmlNode hintPath = referenceElement.GetElementsByTagName("HintPath").OfType<XmlNode>().FirstOrDefault();
            if (hintPath != null) {
                string refFileFolded = Path.GetDirectoryName(this.DocumentPath) + Path.DirectorySeparatorChar;
                string refAbsolutePath = Path.Combine(Path.GetDirectoryName(MasterProjectDocument.DocumentPath), "bin", assemblyName + ".dll");
                hintPath.InnerText = MvcProjectUtils.MakeRelativePath(refFileFolded, refAbsolutePath);
            }
        }
        private XmlNode GetMvc4ProjectGuidNode() {
            XmlDocument doc = new XmlDocument();
            string nodeText = GetResourceFileText("ASPxDemosUpdater.Mvc4ProjectGuidNode.xml");
            // The resource's {0} placeholder becomes the project's root namespace, so the imported
            // element lands in the same XML namespace as the project's own elements.
            nodeText = nodeText.Replace("{0}", Document.DocumentElement.NamespaceURI);
            doc.LoadXml(nodeText);
            return doc.GetElementsByTagName("Project")[0];
        }
        private XmlNode GetTargetFrameworkNode() {
            XmlNodeList frameworks = this.Document.GetElementsByTagName("TargetFrameworkVersion");
            if (frameworks.Count <= 0) return null;
            return frameworks[0];
        }
        /// <summary>
        /// No change when the context has no ToolsVersion or no Project element carries a
        /// ToolsVersion attribute; only the first such element is edited.
        /// </summary>
        protected void UpdateToolsVersion(MvcProjectContext projectContext) {
            if (string.IsNullOrEmpty(projectContext.ToolsVersion)) return;
            XmlNode projectNode = this.Document.GetElementsByTagName("Project").OfType<XmlNode>()
                                                    .FirstOrDefault(n => n.Attributes["ToolsVersion"] != null);
            if (projectNode != null) {
                projectNode.Attributes["ToolsVersion"].Value = projectContext.ToolsVersion;
            }
        }
        /// <summary>
        /// Swaps the old web-application targets Import for the children of the embedded
        /// replacement's Project element, at the same position.
        /// </summary>
        protected void UpdateWebAplicationTargetPath() {
            XmlNode targetElement = this.FindWebAppTargetElement();
            if (targetElement == null) return;
            XmlNode nodeReplacement = this.Document.ImportNode(GetWebAppTargetReplacement(), true);
            XmlNodeList importChilds = nodeReplacement.ChildNodes;
            // InsertAfter moves each child out of the live ChildNodes list, so iterating from the
            // end keeps indices valid. Inserting each child after the same target restores the
            // order: a, b, c end up as target, a, b, c.
            for (int i = importChilds.Count - 1; i >= 0; i--) {
                targetElement.ParentNode.InsertAfter(importChilds[i], targetElement);
            }
            targetElement.ParentNode.RemoveChild(targetElement);
        }
        private XmlNode FindWebAppTargetElement() {
            // Matches Import paths such as
            // "...\v10.0\WebApplications\Microsoft.WebApplication.targets" with a two-digit
            // version folder. Imports whose Condition is "false", in any case, are skipped, and
            // the first remaining one is used.
            var incorrectTargetPattern = new Regex(@"\\v(\d){2}.0\\WebApplications\\Microsoft.WebApplication.targets");
            var importNodes = this.Document.GetElementsByTagName("Import").OfType<XmlNode>();
            var candidates = importNodes.Where(e => e.Attributes["Project"] != null && incorrectTargetPattern.IsMatch(e.Attributes["Project"].Value))
                                        .Where(e => e.Attributes["Condition"] == null || !string.Equals(e.Attributes["Condition"].Value, "false", StringComparison.InvariantCultureIgnoreCase));
            return candidates.FirstOrDefault();
        }
        private XmlNode GetWebAppTargetReplacement() {
            XmlDocument doc = new XmlDocument();
            string nodeText = GetResourceFileText("ASPxDemosUpdater.WebAppTargetsReplacement.xml");
            // string.Format turns {0} into the root namespace, so any other brace in this resource
            // text has to be doubled.
            nodeText = string.Format(nodeText, Document.DocumentElement.NamespaceURI);
            doc.LoadXml(nodeText);
            return doc.GetElementsByTagName("Project")[0];
        }
        /// <summary>
        /// All six entries are computed up front, so all six packages must be present even if the
        /// project lacks some of these references.
        /// </summary>
        protected IDictionary<string, string> CreateUpgrageHintPathInfo(MvcProjectContext projectContext, IEnumerable<Package> packages, string packagesDirPath) {
            return new Dictionary<string, string> {
                { MvcProjectUtils.SystemWebMvcRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebMvcRefName, projectContext, packages, packagesDirPath) },
                { MvcProjectUtils.SystemWebRazorRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebRazorRefName, projectContext, packages, packagesDirPath) },
                { MvcProjectUtils.SystemWebPagesRazorRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebPagesRazorRefName, projectContext, packages, packagesDirPath) },
                { MvcProjectUtils.SystemWebPagesDeploymentRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebPagesDeploymentRefName, projectContext, packages, packagesDirPath) },
                { MvcProjectUtils.SystemWebPagesRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebPagesRefName, projectContext, packages, packagesDirPath) },
                { MvcProjectUtils.SystemWebHelpersRefName, GetHintPathToPackage(MvcProjectUtils.SystemWebHelpersRefName, projectContext, packages, packagesDirPath) }
            };
        }
        private string GetHintPathToPackage(string assemblyName, MvcProjectContext projectContext, IEnumerable<Package> packages, string packagesDirPath) {
            // E.g. packagesDirPath "..\packages", package "Pkg" at version 1.2.3, folder "net45"
            // and assembly "Asm" give "..\packages\Pkg.1.2.3\lib\net45\Asm.dll"; the backslashes
            // are literal on every platform.
            string hintPath = packagesDirPath + @"\{0}.{1}\lib\{2}\{3}.dll";
            string packageName = MvcProjectUtils.RefNamePakageNameMap[assemblyName];
            // First throws InvalidOperationException when no supplied package has the mapped id.
            Package package = packages.First(p => p.Id == packageName);
            string version = package.Version.ToString();
            return string.Format(hintPath, packageName, version, package.TargetFwFolder, assemblyName);
        }
    }
}
