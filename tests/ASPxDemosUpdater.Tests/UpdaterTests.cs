/*
 * Checks the other updaters an install runs under Demos. Demo data projects get logical names for
 * embedded resources, web.config theme references follow the compilation assembly, and ASP.NET
 * Core projects receive a Nuget.Config once the local package folder exists. Log lines appear only
 * when logging is asked for and follow a fixed tab-separated layout.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ASPxDemosUpdater.Tests {
    public class UpdaterTests {
        /// <summary>
        /// One resource has no LogicalName and one already has its own; only the first should gain
        /// a name.
        /// </summary>
        const string DemoDataProject = "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup>" +
            "<EmbeddedResource Include=\"App_Data\\Cars.xml\" />" +
            "<EmbeddedResource Include=\"App_Data\\Named.xml\"><LogicalName>Kept.xml</LogicalName></EmbeddedResource>" +
            "</ItemGroup></Project>";

        static string ThemedWebConfig(string themes) =>
            "<configuration><devExpress><themes customThemeAssemblies=\"" + themes + "\" /></devExpress>" +
            "<system.web><compilation><assemblies><add assembly=\"DevExpress.Web.DemoTheme.v18.2, Version=18.2.3.0\" />" +
            "</assemblies></compilation></system.web></configuration>";

        [Fact]
        public void MissingDemoFoldersChangeNothing() {
            using(var box = new Sandbox()) {
                // Without a Demos/Web folder the install logs nothing and leaves the data project
                // as it was, and the same holds once Demos is deleted entirely.
                var project = box.Write("Demos/Data/Web.DemoData.vbproj", DemoDataProject);
                Assert.Equal("", box.Install("Web"));
                Assert.Equal(DemoDataProject, File.ReadAllText(project));
                Directory.Delete(box["Demos"], true);
                Assert.Equal("", box.Install("Web"));
            }
        }

        [Fact]
        public void DemoDataResourcesGetLogicalNames() {
            using(var box = new Sandbox()) {
                // Creating Demos/Web is what lets the update run here, unlike
                // MissingDemoFoldersChangeNothing.
                Directory.CreateDirectory(box["Demos/Web"]);
                box.Write("Demos/Components/Web.DemoData/Web.DemoData.vbproj", DemoDataProject);
                box.Install("Web");
                var names = XDocument.Load(box["Demos/Components/Web.DemoData/Web.DemoData.vbproj"]).Descendants()
                    .Where(e => e.Name.LocalName == "EmbeddedResource").Select(e => e.Elements().Single().Value);
                // The backslash in App_Data\Cars.xml becomes a dot, and an existing LogicalName is
                // kept as is.
                Assert.Equal(new[] { "App_Data.Cars.xml", "Kept.xml" }, names);
            }
        }

        [Fact]
        public void ThemeReferenceTakesTheCompilationAssembly() {
            using(var box = new Sandbox()) {
                // A's outdated theme assembly name is replaced with the full compilation entry,
                // while B's custom theme assembly stays untouched.
                box.Write("Demos/Web/A/web.config", ThemedWebConfig("DevExpress.Web.DemoTheme.v17.1"));
                var other = box.Write("Demos/Web/B/web.config", ThemedWebConfig("Custom.Themes"));
                box.Install("Web");
                Assert.Contains("customThemeAssemblies=\"DevExpress.Web.DemoTheme.v18.2, Version=18.2.3.0\"", box.Read("Demos/Web/A/web.config"));
                Assert.Equal(ThemedWebConfig("Custom.Themes"), File.ReadAllText(other));
            }
        }

        [Fact]
        public void AspNetCoreProjectsGetPackageSources() {
            using(var box = new Sandbox()) {
                // Grid has a package reference, Plain has none, and Classic is an old-style
                // project.
                box.Write("Demos/Web/Grid/Grid.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\"><ItemGroup><PackageReference Include=\"DevExtreme.AspNet.Core\" Version=\"18.2.3\" /></ItemGroup></Project>");
                box.Write("Demos/Web/Plain/Plain.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\" />");
                box.Write("Demos/Web/Classic/Classic.csproj", "<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" />");

                var log = box.Install("Web");
                // Until Install/System/Components/packages exists the updater is skipped and no
                // Nuget.Config is written anywhere.
                Assert.Contains("Project Updater skipped: AspNetCoreProjectUpdater", log);
                Assert.Empty(Directory.GetFiles(box.Root, "Nuget.Config", SearchOption.AllDirectories));

                var packages = box["Install/System/Components/packages"];
                Directory.CreateDirectory(packages);
                box.Install("Web");
                string[] Sources(string folder) => XDocument.Load(box["Demos/Web/" + folder + "/Nuget.Config"])
                    .Descendants("add").Select(e => e.Attribute("key").Value + "=" + e.Attribute("value").Value).ToArray();
                // The DevExtreme source is built from the Install root plus a parent step; Plain,
                // which differs only by lacking the package reference, gets just the local and
                // nuget.org sources.
                Assert.Equal(new[] {
                    "DevExpressLocal=" + Path.Combine(box["Install"], "System\\Components\\packages"),
                    "DevExtreme=" + box["Install"] + "\\..\\DevExtreme\\System\\DevExtreme\\Bin\\AspNetCore",
                    "nuget.org=https://api.nuget.org/v3/index.json" }, Sources("Grid"));
                Assert.Equal(new[] { "DevExpressLocal", "nuget.org" }, Sources("Plain").Select(s => s.Split('=')[0]));
                // The old-style project never gets a Nuget.Config.
                Assert.False(File.Exists(box["Demos/Web/Classic/Nuget.Config"]));
            }
        }

        [Fact]
        public void ChangesAreLoggedOnlyWhenAskedFor() {
            using(var box = new Sandbox()) {
                Directory.CreateDirectory(box["Demos/Web"]);
                var project = box.Write("Demos/Data/Web.DemoData.vbproj", DemoDataProject);
                // With log set to false the result is empty even though the project file was
                // changed.
                Assert.Equal("", box.Install("Web", log: false));

                // Restores the original project text so the second install has a change to log.
                File.WriteAllText(project, DemoDataProject);
                // Each log line is tab-separated into a timestamp such as 2020.01.02 03.04.05, the
                // source "Updater" and the message.
                var line = box.Install("Web").Split('\n').First().TrimEnd('\r').Split('\t');
                Assert.Equal(3, line.Length);
                Assert.Matches(@"^\d{4}\.\d{2}\.\d{2} \d{2}\.\d{2}\.\d{2}$", line[0]);
                Assert.Equal("Updater", line[1]);
                Assert.Equal("The DemoData project file (" + project + ") is updated", line[2]);
            }
        }
    }
}
