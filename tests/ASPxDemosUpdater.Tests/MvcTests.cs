/*
 * Checks how MVC web applications are brought to the MVC packages found on the machine. When the
 * NuGet repository registry value points at a folder of MVC 5.2.7 packages, installing for "Web"
 * retargets an MVC 5 project: its reference, hint path and imports, the Web.config binding
 * redirects and versions, the views configs, packages.config and the DLLs in bin. WriteProject and
 * WriteMvc5Packages lay out the shared fixtures, and WritePackage writes each package as a nuspec
 * plus placeholder DLLs. The other tests cover a project on an older framework that must build
 * first, solution projects that reference the app, skipping when no repository is registered, and
 * NuGetUpdateService bringing a project down to MVC 4.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ASPxDemosUpdater.Tests {
    public class MvcTests {
        /// <summary>
        /// WriteMvc5Packages stores the package folder under this key;
        /// WithoutRepositoryTheMvcUpdaterIsSkipped shows that without it the updater is skipped.
        /// </summary>
        const string NuGetKey = @"Software\Wow6432Node\NuGet\Repository";
        const string App = "Demos/Web/Shop/";
        /// <summary>
        /// The assemblyBinding element lives in this namespace, so dependentAssembly,
        /// assemblyIdentity and bindingRedirect must be queried through it.
        /// </summary>
        static readonly XNamespace Asm = "urn:schemas-microsoft-com:asm.v1";

        /// <summary>
        /// An MVC 5 web application that targets the given framework, with its configs and a
        /// solution beside it.
        /// </summary>
        internal static void WriteProject(Sandbox box, string framework, string mvcVersion = "5.2.3.0", string folder = App) {
            // In the interpolated verbatim string, doubled braces give literal GUID braces and
            // doubled quotes give quotes; mvcVersion changes only the Reference Include, while the
            // HintPath stays on the 5.2.3 package.
            box.Write(folder + "Shop.csproj", $@"<Project ToolsVersion=""12.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <ProjectGuid>{{5D6E7F80-1A2B-4C3D-8E9F-0A1B2C3D4E5F}}</ProjectGuid>
    <ProjectTypeGuids>{{349C5851-65DF-11DA-9384-00065B846F21}};{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}</ProjectTypeGuids>
    <OutputType>Library</OutputType>
    <AssemblyName>Shop</AssemblyName>
    <TargetFrameworkVersion>v{framework}</TargetFrameworkVersion>
    <OutputPath>bin\</OutputPath>
  </PropertyGroup>
  <ItemGroup>
    <Reference Include=""System"" />
    <Reference Include=""System.Web.Mvc, Version={mvcVersion}, Culture=neutral, PublicKeyToken=31bf3856ad364e35"">
      <HintPath>..\packages\Microsoft.AspNet.Mvc.5.2.3\lib\net45\System.Web.Mvc.dll</HintPath>
      <Private>True</Private>
    </Reference>
    <Reference Include=""DevExpress.Web.Mvc5.v18.2, Version=18.2.3.0"" />
    <Compile Include=""*.cs"" />
  </ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
  <Import Project=""$(MSBuildExtensionsPath32)\Microsoft\VisualStudio\v10.0\WebApplications\Microsoft.WebApplication.targets"" />
</Project>");
            box.Write(folder + "Web.config", @"<configuration>
  <appSettings><add key=""webpages:Version"" value=""2.0.0.0"" /></appSettings>
  <system.web><compilation targetFramework=""4.5""><assemblies>
    <add assembly=""System.Web.Mvc, Version=5.2.3.0, Culture=neutral"" /><add assembly=""DevExpress.Web.Mvc5.v18.2, Version=18.2.3.0"" />
  </assemblies></compilation></system.web>
  <runtime><assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"" /></runtime>
</configuration>");
            // There is one views config at the root and one inside an area, and both are expected
            // to be rewritten.
            foreach(var views in new[] { "Views/", "Areas/X/Views/" })
                box.Write(folder + views + "Web.config", "<configuration><host factoryType=\"System.Web.Mvc.MvcWebRazorHostFactory, System.Web.Mvc, Version=5.2.3.0\" />" +
                    "<add namespace=\"System.Web.WebPages.Razor, Version=2.0.0.0\" /></configuration>");
            // Entries are listed as Mvc, Razor, WebPages, and
            // Mvc5ProjectIsRetargetedToTheInstalledPackages reads the versions back in that order.
            box.Write(folder + "packages.config", "<packages><package id=\"Microsoft.AspNet.Mvc\" version=\"5.2.3\" targetFramework=\"net45\" />" +
                "<package id=\"Microsoft.AspNet.Razor\" version=\"3.2.3\" targetFramework=\"net45\" /><package id=\"Microsoft.AspNet.WebPages\" version=\"3.2.3\" targetFramework=\"net45\" /></packages>");
            box.Write(folder + "Shop.sln", "");
        }

        /// <summary>
        /// Each package gets a folder named id.version, with its dependencies in the nuspec and
        /// each DLL under lib/framework holding its own name as content; for example Razor 3.2.7
        /// gives packages/Microsoft.AspNet.Razor.3.2.7/lib/net45/System.Web.Razor.dll.
        /// </summary>
        static void WritePackage(Sandbox box, string folder, string id, string version, string framework, string[] dlls, string dependencies = "") {
            var package = folder + id + "." + version + "/";
            box.Write(package + id + "." + version + ".nuspec", "<package><metadata><dependencies>" + dependencies + "</dependencies></metadata></package>");
            foreach(var dll in dlls)
                box.Write(package + "lib/" + framework + "/" + dll + ".dll", dll);
        }

        /// <summary>
        /// MVC 5.2.7 packages in Root/packages, named by the NuGet repository registry value.
        /// </summary>
        internal static void WriteMvc5Packages(Sandbox box) {
            // The lower bound is inclusive and the upper is exclusive, so the range matches the
            // 3.2.7 Razor and WebPages packages written below.
            const string range = "version=\"[3.2.7, 3.3.0)\"";
            WritePackage(box, "packages/", "Microsoft.AspNet.Mvc", "5.2.7", "net45", new[] { "System.Web.Mvc" },
                "<dependency id=\"Microsoft.AspNet.Razor\" " + range + " /><dependency id=\"Microsoft.AspNet.WebPages\" " + range + " />");
            WritePackage(box, "packages/", "Microsoft.AspNet.Razor", "3.2.7", "net45", new[] { "System.Web.Razor" });
            WritePackage(box, "packages/", "Microsoft.AspNet.WebPages", "3.2.7", "net45", new[] { "System.Web.Helpers", "System.Web.WebPages", "System.Web.WebPages.Razor" });
            // The registry value is named WebStackVS17 and holds the absolute path of the packages
            // folder.
            box.SetRegistryValue(NuGetKey, "WebStackVS17", box["packages"]);
        }

        [Fact]
        public void Mvc5ProjectIsRetargetedToTheInstalledPackages() {
            using(var box = new Sandbox()) {
                WriteProject(box, "4.7.2");
                WriteProject(box, "4.7.2", "4.0.0.0", "Demos/Web/Old/");
                var oldProject = box.Read("Demos/Web/Old/Shop.csproj");
                WriteMvc5Packages(box);

                var log = box.Install("Web");
                Assert.Contains("The " + box[App + "Shop.csproj"] + " project is updated by MvcProjectUpdater", log);
                Assert.DoesNotContain("Old", log);
                Assert.Equal(oldProject, box.Read("Demos/Web/Old/Shop.csproj"));

                var project = XDocument.Load(box[App + "Shop.csproj"]).Root;
                var ns = project.Name.Namespace;
                // Single also checks that exactly one Reference starts with System.Web.Mvc after
                // the update.
                var mvc = project.Descendants(ns + "Reference").Single(r => r.Attribute("Include").Value.StartsWith("System.Web.Mvc"));
                Assert.Equal("System.Web.Mvc, Version=5.2.7.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", mvc.Attribute("Include").Value);
                // The HintPath now names the 5.2.7 package folder, and the Private element is
                // removed.
                Assert.Equal(@"packages\Microsoft.AspNet.Mvc.5.2.7\lib\net45\System.Web.Mvc.dll", mvc.Element(ns + "HintPath").Value);
                Assert.Null(mvc.Element(ns + "Private"));
                // After the first import, a VSToolsPath WebApplication import is inserted ahead of
                // the original v10.0 one, which is kept but disabled with a Condition of "false".
                Assert.Equal(new[] { @"$(VSToolsPath)\WebApplications\Microsoft.WebApplication.targets", @"$(MSBuildExtensionsPath32)\Microsoft\VisualStudio\v10.0\WebApplications\Microsoft.WebApplication.targets" },
                    project.Elements(ns + "Import").Skip(1).Select(i => i.Attribute("Project").Value));
                Assert.Equal("false", project.Elements(ns + "Import").Last().Attribute("Condition").Value);

                var config = XDocument.Load(box[App + "Web.config"]).Root;
                Assert.Equal("3.0.0.0", config.Element("appSettings").Element("add").Attribute("value").Value);
                Assert.Equal("4.7.2", config.Descendants("compilation").Single().Attribute("targetFramework").Value);
                Assert.Contains("System.Web.Mvc, Version=5.2.7.0, Culture=neutral", config.Descendants("add").Select(a => (string)a.Attribute("assembly")));
                // ToDictionary throws on a repeated name, so this also checks that each assembly
                // has only one redirect.
                var redirects = config.Element("runtime").Descendants(Asm + "dependentAssembly").ToDictionary(
                    d => d.Element(Asm + "assemblyIdentity").Attribute("name").Value, d => d.Element(Asm + "bindingRedirect").Attribute("newVersion").Value);
                Assert.Equal("5.2.7.0", redirects["System.Web.Mvc"]);
                Assert.Equal(new[] { "3.0.0.0" }, redirects.Where(r => r.Key != "System.Web.Mvc").Select(r => r.Value).Distinct());
                Assert.Equal(4, redirects.Count);
                foreach(var views in new[] { "Views/", "Areas/X/Views/" }) {
                    var text = box.Read(App + views + "Web.config");
                    Assert.Contains("System.Web.Mvc, Version=5.2.7.0", text);
                    Assert.Contains("System.Web.WebPages.Razor, Version=3.0.0.0", text);
                }

                // bin receives the five DLLs of all three packages; GetFiles gives no fixed order,
                // so names are sorted ordinally before comparing.
                Assert.Equal(new[] { "System.Web.Helpers.dll", "System.Web.Mvc.dll", "System.Web.Razor.dll", "System.Web.WebPages.Razor.dll", "System.Web.WebPages.dll" },
                    Directory.GetFiles(box[App + "bin"]).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
                // Versions become 5.2.7 and 3.2.7, and targetFramework becomes net472, taken from
                // the project's 4.7.2.
                Assert.Equal(new[] { "5.2.7 net472", "3.2.7 net472", "3.2.7 net472" }, XDocument.Load(box[App + "packages.config"]).Root.Elements()
                    .Select(p => p.Attribute("version").Value + " " + p.Attribute("targetFramework").Value));
            }
        }

        /// <summary>
        /// The project targets 4.5, and Cart.cs either compiles or lacks its closing brace; the
        /// build outcome decides whether the log, bin output and packages.config show the update.
        /// </summary>
        [Theory]
        [InlineData("public class Cart { }", true)]
        [InlineData("public class Cart {", false)]
        public void ProjectOnAnotherFrameworkIsBuilt(string code, bool builds) {
            using(var box = new Sandbox()) {
                WriteProject(box, "4.5");
                box.Write(App + "Cart.cs", code);
                WriteMvc5Packages(box);

                var log = box.Install("Web");
                Assert.Equal(builds, log.Contains("project is updated by MvcProjectUpdater"));
                Assert.Equal(builds, File.Exists(box[App + "bin/Shop.dll"]));
                Assert.Equal(builds, File.Exists(box[App + "bin/System.Web.Mvc.dll"]));
                Assert.Equal(builds, box.Read(App + "packages.config").Contains("version=\"5.2.7\" targetFramework=\"net472\""));
                Assert.Contains("<TargetFrameworkVersion>v4.5</TargetFrameworkVersion>", box.Read(App + "Shop.csproj"));
                Assert.Contains("System.Web.Mvc, Version=5.2.7.0", box.Read(App + "Shop.csproj"));
                Assert.Contains("targetFramework=\"4.7.2\"", box.Read(App + "Web.config"));
            }
        }

        [Theory]
        [InlineData("Shop")]
        [InlineData("My Shop")]
        public void ProjectsOfTheSolutionThatReferenceItGetItsBinAssemblies(string folder) {
            using(var box = new Sandbox()) {
                var app = "Demos/Web/" + folder + "/";
                WriteProject(box, "4.7.2", folder: app);
                // Links the parent Shop.sln into the app project as content; that solution lists
                // only Lib.
                File.WriteAllText(box[app + "Shop.csproj"], box.Read(app + "Shop.csproj").Replace("<Compile Include", "<Content Include=\"..\\Shop.sln\" /><Compile Include"));
                box.Write("Demos/Web/Shop.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{0C0C0C0C-0000-4000-8000-000000000000}\"\r\nEndProject\r\n");
                // Lib refers to the app by its ProjectGuid in lowercase, while the app declares it
                // in uppercase, so the match must ignore case.
                var lib = "<Project ToolsVersion=\"12.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup>" +
                    "<Reference Include=\"System.Web.Mvc, Version=5.2.3.0\"><HintPath>..\\packages\\System.Web.Mvc.dll</HintPath></Reference>" +
                    "<ProjectReference Include=\"..\\" + folder + "\\Shop.csproj\"><Project>{5d6e7f80-1a2b-4c3d-8e9f-0a1b2c3d4e5f}</Project></ProjectReference></ItemGroup>" +
                    "<Import Project=\"$(MSBuildExtensionsPath32)\\Microsoft\\VisualStudio\\v10.0\\WebApplications\\Microsoft.WebApplication.targets\" /></Project>";
                box.Write("Demos/Web/Lib/Lib.csproj", lib);
                // Other has a different GUID and is not in the solution, so it must stay
                // byte-identical.
                box.Write("Demos/Web/Other/Other.csproj", lib.Replace("{5d6e", "{0000"));
                WriteMvc5Packages(box);

                box.Install("Web");
                var text = box.Read("Demos/Web/Lib/Lib.csproj");
                Assert.Contains("Include=\"System.Web.Mvc, Version=5.2.7.0\"", text);
                // Lib's MVC HintPath is redirected into the app's bin folder; Path.Combine keeps
                // the expected separator the same as the updater's.
                Assert.Contains("<HintPath>" + Path.Combine("..", folder, "bin", "System.Web.Mvc.dll") + "</HintPath>", text);
                // Lib keeps its v10.0 import unchanged, unlike the app project.
                Assert.Contains(@"v10.0\WebApplications\Microsoft.WebApplication.targets"" />", text);
                Assert.Equal(lib.Replace("{5d6e", "{0000"), box.Read("Demos/Web/Other/Other.csproj"));
            }
        }

        [Fact]
        public void WithoutRepositoryTheMvcUpdaterIsSkipped() {
            using(var box = new Sandbox()) {
                WriteProject(box, "4.7.2");
                var before = box.Read(App + "Shop.csproj");
                // With no registry value the log reports the skip and the project is left
                // untouched.
                Assert.Contains("Project Updater skipped: MvcProjectUpdater", box.Install("Web"));
                Assert.Equal(before, box.Read(App + "Shop.csproj"));
            }
        }

        [Fact]
        public void NuGetServiceBringsAProjectDownToMvc4() {
            using(var box = new Sandbox()) {
                WriteProject(box, "4.0");
                // Here the dependencies pin one exact version instead of a range.
                const string exact = "version=\"2.0.30506.0\"";
                WritePackage(box, "Mvc4/Packages/", "Microsoft.AspNet.Mvc", "4.0.40804.0", "net40", new[] { "System.Web.Mvc" },
                    "<dependency id=\"Microsoft.AspNet.Razor\" " + exact + " /><dependency id=\"Microsoft.AspNet.WebPages\" " + exact + " />");
                WritePackage(box, "Mvc4/Packages/", "Microsoft.AspNet.Razor", "2.0.30506.0", "net40", new[] { "System.Web.Razor" });
                WritePackage(box, "Mvc4/Packages/", "Microsoft.AspNet.WebPages", "2.0.30506.0", "net40", new[] { "System.Web.WebPages" });
                Directory.CreateDirectory(box["Mvc4/Bin"]);
                // Registers the MVC 4 install path; the package folder Mvc4/Packages sits beside
                // this Bin folder.
                box.SetRegistryValue(@"Software\Wow6432Node\Microsoft\ASP.NET MVC 4\Visual Studio 2022", "InstallPath", box["Mvc4/Bin"]);

                // The service is called directly instead of through Install, and it must report
                // both IsValid and RequirePatchDemos.
                IProjectUpdateService service = new NuGetUpdateService();
                Assert.True(service.IsValid && service.RequirePatchDemos);
                Assert.True(service.Update(box[App + "Shop.csproj"]));

                var project = XDocument.Load(box[App + "Shop.csproj"]).Root;
                var ns = project.Name.Namespace;
                var typeGuids = project.Descendants(ns + "ProjectTypeGuids").First();
                // A second ProjectTypeGuids element must follow the original directly, conditioned
                // on Visual Studio 11.0 and starting with the MVC 4 GUID, while the original stays
                // unconditioned.
                var mvc4TypeGuids = (XElement)typeGuids.NextNode;
                Assert.Null(typeGuids.Attribute("Condition"));
                Assert.Equal(typeGuids.Name, mvc4TypeGuids.Name);
                Assert.Equal(" '$(VisualStudioVersion)' == '11.0' ", mvc4TypeGuids.Attribute("Condition").Value);
                Assert.StartsWith(MvcProjectUtils.Mvc4ProjectTypeGuid + ";", mvc4TypeGuids.Value);
                var references = project.Descendants(ns + "Reference").Select(r => r.Attribute("Include").Value).ToArray();
                Assert.Contains("System.Web.Mvc, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", references);
                // The Mvc5-specific suite reference loses its "5", both here and in Web.config.
                Assert.Contains("DevExpress.Web.Mvc.v18.2, Version=18.2.3.0", references);

                var config = XDocument.Load(box[App + "Web.config"]).Root;
                Assert.Contains("DevExpress.Web.Mvc.v18.2, Version=18.2.3.0", config.Descendants("add").Select(a => (string)a.Attribute("assembly")));
                // targetFramework drops from 4.5 to 4.0 to match the project.
                Assert.Equal("4.0", config.Descendants("compilation").Single().Attribute("targetFramework").Value);
                // The redirects come in the order Helpers, Mvc, WebPages, WebPages.Razor; Helpers
                // and WebPages.Razor get one even though no package folder here supplies their
                // DLLs.
                Assert.Equal(new[] { "System.Web.Helpers 2.0.0.0", "System.Web.Mvc 4.0.0.0", "System.Web.WebPages 2.0.0.0", "System.Web.WebPages.Razor 2.0.0.0" },
                    config.Element("runtime").Descendants(Asm + "dependentAssembly").Select(d => d.Element(Asm + "assemblyIdentity").Attribute("name").Value + " " + d.Element(Asm + "bindingRedirect").Attribute("newVersion").Value));
                Assert.Contains("4.0.40804.0\" targetFramework=\"net40\"", box.Read(App + "packages.config"));
            }
        }
    }
}
