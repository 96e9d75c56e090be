/*
 * Installer step that patches installed demo projects after the base install, using the installer
 * parameters DemosDir, DemosName and InstallDir. It updates every Web.DemoData.vbproj under the
 * demos folder, then checks each web.config under the web demos folder for theme references. Where
 * a web.config uses DemoData, it also updates the sibling .sln, the bin folder and the .csproj.
 * Finally, each project updater that reports an update is required runs over every .csproj under
 * the web demos folder. Progress is logged only when the LogtoConsole parameter is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace ASPxDemosUpdater {
    [RunInstaller(true)]
    public class Updater : Installer {
        private IContainer components;

        public Updater() {
        }

        public override void Install(IDictionary stateSaver) {
            base.Install(stateSaver);

            // The updaters are created before the directory check, so their constructors run even
            // when nothing gets patched.
            var updaters = new ProjectUpdaterBase[] {
                new MvcProjectUpdater(),
                new AspNetCoreProjectUpdater(Context.Parameters["InstallDir"])
            };

            string demosDir = Context.Parameters["DemosDir"];
            string webDemosDir = Path.Combine(demosDir, Context.Parameters["DemosName"]);
            // A missing demos folder or web demos folder ends this step without an error or a log
            // entry.
            if(!Directory.Exists(demosDir) || !Directory.Exists(webDemosDir))
                return;
            var demodataFiles = Directory.EnumerateFiles(demosDir, "Web.DemoData.vbproj", SearchOption.AllDirectories);
            foreach(var file in demodataFiles) {
                if(DemoDataUpdater.UpdateDemoDataProjectFile(file))
                    LogMessage(string.Format("The DemoData project file ({0}) is updated", file));
            }

            var webConfigs = Directory.EnumerateFiles(webDemosDir, "web.config", SearchOption.AllDirectories);
            foreach(var webConfig in webConfigs) {
                if(DemoThemeReferenceUpdater.Update(webConfig)) {
                    LogMessage(string.Format("The demo theme assembly reference is updated in the {0} file", webConfig));
                }
                if(!DemoDataUpdater.IsWebDemoDataUsed(webConfig))
                    continue;
                string projectFolder = Path.GetDirectoryName(webConfig);
                // Only the first .sln and the first .csproj directly in the web.config's own
                // folder are touched; subfolders are not searched.
                var slnFile = Directory.GetFiles(projectFolder, "*.sln", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if(slnFile != null && DemoDataUpdater.UpdateSlnFile(slnFile))
                    LogMessage(string.Format("The DemoData assembly reference is inserted to the {0} file", slnFile));
                string binFolder = Path.Combine(projectFolder, "bin");
                if(DemoDataUpdater.InsertDemoDataDllToBin(binFolder))
                    LogMessage(string.Format("The DemoData assembly inserted to the {0} folder", binFolder));
                var projectFile = Directory.GetFiles(projectFolder, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if(projectFile != null && DemoDataUpdater.UpdateProjectFile(projectFile))
                    LogMessage(string.Format("The DemoData assembly reference is inserted to the {0} file", projectFile));
            }

            // This enumeration is lazy, so each updater walks the directory tree again.
            var projectFiles = Directory.EnumerateFiles(webDemosDir, "*.csproj", SearchOption.AllDirectories);
            foreach(var updater in updaters) {
                // A skipped updater is logged and does not stop the ones after it.
                if(!updater.IsUpdateRequired) {
                    LogMessage("Project Updater skipped: " + updater.GetType().Name);
                    continue;
                }
                foreach(var projectFile in projectFiles) {
                    if(updater.UpdateProject(projectFile)) {
                        LogMessage(string.Format("The {0} project is updated by {1}", projectFile, updater.GetType().Name));
                    }
                }
            }
        }

        /// <summary>
        /// Writes "timestamp&lt;TAB&gt;type name&lt;TAB&gt;message" to the install log when
        /// LogtoConsole is set. Any failure while logging is swallowed, so logging cannot abort the
        /// install.
        /// </summary>
        protected void LogMessage(string message) {
            try {
                if(Context.IsParameterTrue("LogtoConsole")) {
                    Context.LogMessage(
                        string.Format("{0}\t{1}\t{2}",
                        DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss"),
                        GetType().Name,
                        message));
                }
            } catch {
            }
        }

        /// <summary>
        /// The component container is disposed only when it was created.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new Container();
        }
    }
}
