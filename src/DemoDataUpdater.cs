/*
 * Switches demo projects from a prebuilt Web.DemoData assembly to the Web.DemoData project, or
 * puts that assembly into a bin folder. Solution files are edited as plain text by inserting fixed
 * fragments at marker positions. Project files are edited as MSBuild 2003 XML documents. Each
 * public file method loads the file, passes its content to a protected internal helper, and writes
 * the file back only when the helper returns content or reports a change. All members are static
 * and keep no state between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;

namespace ASPxDemosUpdater {
	public class DemoDataUpdater {
		/// <summary>
		/// Used as a prefix when matching web.config assembly names, and as the Name of the
		/// generated ProjectReference.
		/// </summary>
		public const string DemoDataAssamblyShortName = "Web.DemoData";
		public const string DemoDataGuid = "{B681C0F5-978D-45A0-A3B5-6D3860FD749D}";
		/// <summary>
		/// Written as the ProjectReference Include value, so it is resolved from the edited
		/// project's folder.
		/// </summary>
		public const string DemoDataProjectPath = @"..\..\..\Components\CS\Web.DemoData\Web.DemoData.csproj";

		/// <summary>
		/// Combined with the bin folder path: four levels up, then Components\Bin.
		/// </summary>
		private const string DemoDataDllFolderRelativePath = @"..\..\..\..\Components\Bin";
		private const string DemoDataReferenceSearchPattern = @"Web.DemoData.v";
		private const string DemoDataDllSearchPattern = @"Web.DemoData.v*.dll";

		private const string StartProjectSectionMarker = "ProjectSection(WebsiteProperties) = preProject";
		private const string EndProjectSectionMarker = "EndProjectSection";
		private const string EndProjectMarker = "EndProject";
		/// <summary>
		/// Starts with CRLF and two tabs so the inserted text sits on its own line inside the
		/// WebsiteProperties section. It is also matched as a whole to detect a solution that was
		/// already updated.
		/// </summary>
		private const string DemoDataReference = "\r\n\t\tProjectReferences = \"" + DemoDataGuid + "|Web.DemoData.v18.2.dll;\"";

		/// <summary>
		/// Inserted before the last EndProject, so it lands inside the last project block and makes
		/// that project depend on the Web.DemoData GUID.
		/// </summary>
		private const string DemoDataDependency =
						"\tProjectSection(ProjectDependencies) = postProject" + "\r\n" +
						"\t\t" + DemoDataGuid + " = " + DemoDataGuid + "\r\n" +
						"\tEndProjectSection" + "\r\n";

		/// <summary>
		/// {0} is the language project type GUID, {1} is CS or VB, and {2} is csproj or vbproj.
		/// Doubled braces produce literal braces. For C# the path becomes
		/// ..\..\..\Components\CS\Web.DemoData\Web.DemoData.csproj.
		/// </summary>
		private const string DemoDataProjectReferenceFormat =
				"\r\n" +
				"Project(\"{{{0}}}\") = \"Web.DemoData\", \"..\\..\\..\\Components\\{1}\\Web.DemoData\\Web.DemoData.{2}\", \"{{B681C0F5-978D-45A0-A3B5-6D3860FD749D}}\"\r\nEndProject";

		#region project type guids
		private const string CsProjectTypeGuid = "FAE04EC0-301F-11D3-BF4B-00C04F79EFBC";
		private const string VbProjectTypeGuid = "F184B08F-C81C-45F6-A57F-5ABD9991F28F";

		private const string WebSiteProjectTypeGuid = "E24C65DC-7377-472B-9ABA-BC803B73C61A";
		#endregion

		/// <summary>
		/// Win32 order: the new link name comes first and the existing file second. A zero pointer
		/// passes no security attributes.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode)]
		static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

		/// <summary>
		/// Returns true at the first compilation assembly entry whose name starts with
		/// Web.DemoData, and false when none does.
		/// </summary>
		public static bool IsWebDemoDataUsed(string webconfigPath) {
			var webconfigDocument = new XmlDocument();
			webconfigDocument.Load(webconfigPath);

			//Retrieve the necessary nodes
			XmlNodeList references = webconfigDocument.SelectNodes("/configuration/system.web/compilation/assemblies/add");
			foreach(XmlNode reference in references) {
				var assemblyAtribute = reference.Attributes["assembly"];
				if(assemblyAtribute != null && !string.IsNullOrEmpty(assemblyAtribute.Value) && assemblyAtribute.Value.StartsWith(DemoDataAssamblyShortName)) {
					return true;
				}
			}
			return false;
		}

		public static bool UpdateSlnFile(string slnFilePath) {
			var slnContent = File.ReadAllText(slnFilePath);
			// The language comes from the path, not the content, and forward slashes are
			// normalised first. For example, C:/Demos/cs/Grid.sln contains \cs\, which is a
			// case-insensitive match, so the C# project entry is used.
			var isCsProject = slnFilePath.Replace('/', '\\').IndexOf(@"\CS\", StringComparison.InvariantCultureIgnoreCase) > -1;
			var isWebSite = slnContent.IndexOf(WebSiteProjectTypeGuid, StringComparison.InvariantCultureIgnoreCase) > -1;
			var updatedSlnContent = GetUpdatedSolutionFileContent(slnContent, isCsProject, isWebSite);
			// A null result means a required marker is missing. The file is then left untouched
			// and the method returns false.
			if(string.IsNullOrEmpty(updatedSlnContent)) {
				return false;
			}
			File.WriteAllText(slnFilePath, updatedSlnContent);
			return true;
		}

		public static bool UpdateProjectFile(string projectFilePath) {
			var projectDocument = new XmlDocument();
			projectDocument.Load(projectFilePath);
			if(!UpdateProjectFile(projectDocument)) {
				return false;
			}
			projectDocument.Save(projectFilePath);
			return true;
		}

		public static bool InsertDemoDataDllToBin(string binFolderPath) {
			if(!Directory.Exists(binFolderPath)) {
				Directory.CreateDirectory(binFolderPath);
			}
			string sourceFolder = Path.Combine(binFolderPath, DemoDataDllFolderRelativePath);
			// Takes the first file that matches the versioned name pattern.
			var dllFile = Directory.GetFiles(sourceFolder, DemoDataDllSearchPattern).FirstOrDefault();
			if(dllFile == null || !File.Exists(dllFile)) {
				return false;
			}
			string targetFile = Path.Combine(binFolderPath, Path.GetFileName(dllFile));
			// Win32 CreateHardLink fails when the link name already exists, so any old copy is
			// removed first.
			if(File.Exists(targetFile)) {
				File.Delete(targetFile);
			}
			// Returns the Win32 result. False means no link was made.
			return CreateHardLink(targetFile, dllFile, IntPtr.Zero);
		}

		public static bool UpdateDemoDataProjectFile(string projectFilePath) {
			var projectDocument = new XmlDocument();
			projectDocument.Load(projectFilePath);
			if(!UpdateDemoDataProjectFile(projectDocument)) {
				return false;
			}
			projectDocument.Save(projectFilePath);
			return true;
		}

		#region Helpers
		/// <summary>
		/// For web sites, first inserts the ProjectReferences line after the WebsiteProperties
		/// marker. In every case it then adds the dependency section before the last EndProject and
		/// appends the Web.DemoData project entry after it. Returns null when a marker is missing
		/// or there is no text after it.
		/// </summary>
		protected internal static string GetUpdatedSolutionFileContent(string slnFileContent, bool isCsProject, bool isWebSite) {
			if(isWebSite) {
				// When the marker is absent IndexOf gives -1, so the index falls below the marker's
				// length.
				int projectSectionMarkerIndex = slnFileContent.IndexOf(StartProjectSectionMarker) + StartProjectSectionMarker.Length;
				// The second test rejects a marker that ends the file, because then there is no
				// place after it to insert.
				if(projectSectionMarkerIndex < StartProjectSectionMarker.Length || slnFileContent.Length <= projectSectionMarkerIndex) {
					return null;
				}
				// The reference is already present, so the content is returned unchanged and the
				// dependency and project steps are skipped.
				if(slnFileContent.Contains(DemoDataReference)) {
					return slnFileContent;
				}
				slnFileContent = slnFileContent.Insert(projectSectionMarkerIndex, DemoDataReference);
			}

			int endProjectIndex = slnFileContent.LastIndexOf(EndProjectMarker);
			if(endProjectIndex < 0 || slnFileContent.Length <= endProjectIndex) {
				return null;
			}
			// Kept so the pre-insertion text can be returned if the project entry turns out to
			// exist already.
			string slnFileContentWithoutDependency = slnFileContent;
			slnFileContent = slnFileContent.Insert(endProjectIndex, DemoDataDependency);

			// The inserted section contains EndProjectSection only before the original EndProject.
			// The last match is therefore still the original EndProject, and the index points just
			// past it.
			int endProjectIndex2 = slnFileContent.LastIndexOf(EndProjectMarker) + EndProjectMarker.Length;
			if(slnFileContent.Length <= endProjectIndex2) {
				return null;
			}

			string projectReference = GetDemoDataProjectReference(isCsProject);
			// Trims the trailing quote and EndProject, so the check matches the project line even
			// when its closing differs. A solution that holds it already has the dependency too.
			string projectReferenceVerify = projectReference.Substring(0, projectReference.Length - "\"\r\nEndProject".Length);
			if(slnFileContent.Contains(projectReferenceVerify)) {
				return slnFileContentWithoutDependency;
			}
			// The fragment begins with CRLF, so the new Project block starts on the line after the
			// last EndProject.
			slnFileContent = slnFileContent.Insert(endProjectIndex2, projectReference);

			return slnFileContent;
		}

		/// <summary>
		/// Replaces the first Reference whose Include starts with Web.DemoData.v with a
		/// ProjectReference holding the project GUID and name. Returns false when no such reference
		/// exists, including in projects whose elements are not in the MSBuild 2003 namespace,
		/// because the prefixed query does not match them.
		/// </summary>
		protected internal static bool UpdateProjectFile(XmlDocument projectDocument) {
			//Create a new namespace manager object and pass to it the name table. 
			var manager = new XmlNamespaceManager(projectDocument.NameTable);
			const string msBuildSchemeNamesSpace = "http://schemas.microsoft.com/developer/msbuild/2003";
			manager.AddNamespace("ns", msBuildSchemeNamesSpace);
			XmlNodeList references = projectDocument.SelectNodes("/ns:Project/ns:ItemGroup/ns:Reference", manager);
			XmlNode demoDataReference = null;
			foreach(XmlNode reference in references) {
				var includeAttribute = reference.Attributes["Include"];
				if(includeAttribute != null && !string.IsNullOrEmpty(includeAttribute.Value) && includeAttribute.Value.StartsWith(DemoDataReferenceSearchPattern)) {
					demoDataReference = reference;
					break;
				}
			}
			if(demoDataReference == null) {
				return false;
			}
			// The new elements are created in the project's namespace so they are not written with
			// an empty xmlns attribute.
			var projectReference = projectDocument.CreateElement("ProjectReference", msBuildSchemeNamesSpace);
			projectReference.SetAttribute("Include", DemoDataProjectPath);
			var projectElement = projectDocument.CreateElement("Project", msBuildSchemeNamesSpace);
			projectElement.InnerText = DemoDataGuid;
			var nameElement = projectDocument.CreateElement("Name", msBuildSchemeNamesSpace);
			nameElement.InnerText = DemoDataAssamblyShortName;
			projectReference.AppendChild(projectElement);
			projectReference.AppendChild(nameElement);

			// Inserting the new element before removing the old one keeps the reference at the
			// same place in its ItemGroup.
			demoDataReference.ParentNode.InsertAfter(projectReference, demoDataReference);
			demoDataReference.ParentNode.RemoveChild(demoDataReference);
			return true;
		}

		/// <summary>
		/// Gives each .xml EmbeddedResource that has no LogicalName child one made from its Include
		/// path with backslashes turned into dots. For example, Data\Cars.xml becomes
		/// Data.Cars.xml. Returns true only if at least one element was added, so the caller does
		/// not save an unchanged file.
		/// </summary>
		protected internal static bool UpdateDemoDataProjectFile(XmlDocument projectDocument) {
			//Create a new namespace manager object and pass to it the name table. 
			var manager = new XmlNamespaceManager(projectDocument.NameTable);
			const string msBuildSchemeNamesSpace = "http://schemas.microsoft.com/developer/msbuild/2003";
			manager.AddNamespace("ns", msBuildSchemeNamesSpace);
			XmlNodeList resources = projectDocument.SelectNodes("/ns:Project/ns:ItemGroup/ns:EmbeddedResource", manager);
			bool IsUpdated = false;
			foreach(XmlNode resource in resources) {
				var includeAttribute = resource.Attributes["Include"];
				if(includeAttribute != null && !string.IsNullOrEmpty(includeAttribute.Value) && includeAttribute.Value.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase)) {
					bool logicalNameExists = resource.ChildNodes.OfType<XmlNode>().Any(n => String.Equals(n.Name, "LogicalName", StringComparison.CurrentCultureIgnoreCase));
					if(!logicalNameExists) {
						var logicalNameElement = projectDocument.CreateElement("LogicalName", msBuildSchemeNamesSpace);
						logicalNameElement.InnerText = includeAttribute.Value.Replace("\\", ".");
						resource.AppendChild(logicalNameElement);
						IsUpdated = true;
					}
				}
			}
			return IsUpdated;
		}

		/// <summary>
		/// Selects the project type GUID, the folder and the extension for one language, then fills
		/// the project entry template.
		/// </summary>
		static string GetDemoDataProjectReference(bool isCsProject) {
			return string.Format(DemoDataProjectReferenceFormat, isCsProject ? CsProjectTypeGuid : VbProjectTypeGuid, isCsProject ? "CS" : "VB", isCsProject ? "csproj" : "vbproj");
		}
		#endregion
	}
}
