/*
 * Checks that installing for a language rewires a web-site sample to build against the shared demo
 * data project, but only when its web.config lists the demo data assembly. After the install, the
 * solution gains a project entry and dependency sections, the project file swaps its assembly
 * reference for a project reference, and the sample's bin folder gets a link to the shared DLL.
 * LayOut builds each fixture in a Sandbox. The tests then check that a second install changes
 * nothing and that solutions without the marker, samples without the assembly, and a missing DLL
 * are each handled.
 */
using System.IO;
using Xunit;

namespace ASPxDemosUpdater.Tests {
    public class DemoDataTests {
        /// <summary>
        /// The sample sits three folders below the sandbox root, so every expected relative path
        /// back to Components starts with three "..".
        /// </summary>
        const string Sample = "Demos/CS/Web/";
        /// <summary>
        /// The compilation entry for the demo data assembly is what marks a sample for wiring;
        /// SampleWithoutDemoDataIsLeftAlone renames it to show that nothing happens otherwise.
        /// </summary>
        const string WebConfig = "<configuration><system.web><compilation><assemblies>" +
            "<add assembly=\"Web.DemoData.v18.2, Version=18.2.3.0, Culture=neutral\" /></assemblies></compilation></system.web></configuration>";
        /// <summary>
        /// The WebsiteProperties preProject block is where the ProjectReferences line is expected
        /// to be inserted.
        /// </summary>
        const string Solution = "Microsoft Visual Studio Solution File, Format Version 12.00\r\n" +
            "Project(\"{E24C65DC-7377-472B-9ABA-BC803B73C61A}\") = \"Web\", \"Web\\\", \"{0B2E4D8A-1F4C-4E44-9D59-0D3A1A2B3C4D}\"\r\n" +
            "\tProjectSection(WebsiteProperties) = preProject\r\n\t\tDebug.AspNetCompiler.VirtualPath = \"/Web\"\r\n\tEndProjectSection\r\n" +
            "EndProject\r\nGlobal\r\nEndGlobal\r\n";
        /// <summary>
        /// The plain Reference to the demo data assembly is the one the install is expected to
        /// remove.
        /// </summary>
        const string Project = "<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup>" +
            "<Reference Include=\"System.Web\" /><Reference Include=\"Web.DemoData.v18.2, Version=18.2.3.0\" /></ItemGroup></Project>";

        /// <summary>
        /// Components/Bin is always created, so a withDll of false differs only in the missing DLL.
        /// </summary>
        static Sandbox LayOut(string webConfig, bool withDll = true, string sample = Sample) {
            var box = new Sandbox();
            box.Write(sample + "web.config", webConfig);
            box.Write(sample + "Web.sln", Solution);
            box.Write(sample + "Web.csproj", Project);
            Directory.CreateDirectory(box["Components/Bin"]);
            if(withDll)
                box.Write("Components/Bin/Web.DemoData.v18.2.dll", "demo data");
            return box;
        }

        [Fact]
        public void SampleIsWiredToTheDemoDataProject() {
            using(var box = LayOut(WebConfig)) {
                box.Install("CS");
                var solution = box.Read(Sample + "Web.sln");
                // The ProjectReferences line must directly follow the preProject header and pair
                // the demo data project GUID with the DLL file name.
                Assert.Contains("preProject\r\n\t\tProjectReferences = \"{B681C0F5-978D-45A0-A3B5-6D3860FD749D}|Web.DemoData.v18.2.dll;\"\r\n", solution);
                Assert.Contains("\tProjectSection(ProjectDependencies) = postProject\r\n\t\t{B681C0F5-978D-45A0-A3B5-6D3860FD749D} = {B681C0F5-978D-45A0-A3B5-6D3860FD749D}\r\n\tEndProjectSection\r\nEndProject\r\n", solution);
                // The new project entry goes between the last EndProject and Global, for example
                // Demos/CS/Web up three levels to the root, then into Components/CS.
                Assert.Contains("EndProject\r\nProject(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Web.DemoData\", \"..\\..\\..\\Components\\CS\\Web.DemoData\\Web.DemoData.csproj\", \"{B681C0F5-978D-45A0-A3B5-6D3860FD749D}\"\r\nEndProject\r\nGlobal", solution);

                var linked = box[Sample + "bin/Web.DemoData.v18.2.dll"];
                Assert.Equal("demo data", File.ReadAllText(linked));
                // Appending to the source DLL and then reading the change back through the bin
                // path shows the bin entry is a link to the same file, not a copy.
                File.AppendAllText(box["Components/Bin/Web.DemoData.v18.2.dll"], " changed");
                Assert.Equal("demo data changed", File.ReadAllText(linked));

                var project = box.Read(Sample + "Web.csproj");
                Assert.DoesNotContain("<Reference Include=\"Web.DemoData", project);
                Assert.Contains("<ProjectReference Include=\"..\\..\\..\\Components\\CS\\Web.DemoData\\Web.DemoData.csproj\">", project);
                Assert.Contains("<Project>{B681C0F5-978D-45A0-A3B5-6D3860FD749D}</Project>", project);

                // A second install must leave the solution byte-for-byte unchanged, so wiring is
                // never added twice.
                box.Install("CS");
                Assert.Equal(solution, box.Read(Sample + "Web.sln"));
            }
        }

        /// <summary>
        /// The first solution has a project but no WebsiteProperties section, and the second has no
        /// project at all; neither counts as a marker.
        /// </summary>
        [Theory]
        [InlineData("Project(\"{E24C65DC-7377-472B-9ABA-BC803B73C61A}\") = \"Web\", \"Web\\\", \"{0B2E4D8A-1F4C-4E44-9D59-0D3A1A2B3C4D}\"\r\nEndProject\r\nGlobal\r\nEndGlobal\r\n")]
        [InlineData("Microsoft Visual Studio Solution File, Format Version 12.00\r\nGlobal\r\nEndGlobal\r\n")]
        public void SolutionWithoutAMarkerIsLeftUnchanged(string solution) {
            using(var box = LayOut(WebConfig)) {
                box.Write(Sample + "Web.sln", solution);
                // The install log must not name the solution, because nothing was written to it.
                Assert.DoesNotContain("Web.sln", box.Install("CS"));
                Assert.Equal(solution, box.Read(Sample + "Web.sln"));
            }
        }

        [Fact]
        public void WebApplicationSolutionGetsOneDependency() {
            using(var box = LayOut(WebConfig)) {
                // A web application solution has no ProjectSection, so only a dependency section
                // is expected, right after its project line.
                box.Write(Sample + "Web.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Web\", \"Web.csproj\", \"{0B2E4D8A-1F4C-4E44-9D59-0D3A1A2B3C4D}\"\r\nEndProject\r\n");
                box.Install("CS");
                var solution = box.Read(Sample + "Web.sln");
                Assert.StartsWith("Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Web\", \"Web.csproj\", \"{0B2E4D8A-1F4C-4E44-9D59-0D3A1A2B3C4D}\"\r\n\tProjectSection(ProjectDependencies) = postProject\r\n", solution);
                box.Install("CS");
                Assert.Equal(solution, box.Read(Sample + "Web.sln"));
            }
        }

        [Fact]
        public void SolutionOutsideACsFolderGetsTheVbEntry() {
            // A VB folder switches the entry to the .vbproj under Components/VB.
            using(var box = LayOut(WebConfig, sample: "Demos/VB/Web/")) {
                box.Install("VB");
                Assert.Contains("\"Web.DemoData\", \"..\\..\\..\\Components\\VB\\Web.DemoData\\Web.DemoData.vbproj\"", box.Read("Demos/VB/Web/Web.sln"));
            }
        }

        [Fact]
        public void SampleWithoutDemoDataIsLeftAlone() {
            // Naming another assembly in web.config leaves solution and project untouched, and no
            // bin folder is created.
            using(var box = LayOut(WebConfig.Replace("Web.DemoData.v18.2", "System.Web.Mvc"))) {
                box.Install("CS");
                Assert.Equal(Solution, box.Read(Sample + "Web.sln"));
                Assert.Equal(Project, box.Read(Sample + "Web.csproj"));
                Assert.False(Directory.Exists(box[Sample + "bin"]));
            }
        }

        [Fact]
        public void MissingDemoDataDllLeavesBinEmpty() {
            // Without the DLL the bin folder is still created but stays empty, the log says
            // nothing about a folder, and the project reference is added anyway.
            using(var box = LayOut(WebConfig, withDll: false)) {
                var log = box.Install("CS");
                Assert.Empty(Directory.GetFiles(box[Sample + "bin"]));
                Assert.DoesNotContain("folder", log);
                Assert.Contains("<ProjectReference", box.Read(Sample + "Web.csproj"));
            }
        }
    }
}
