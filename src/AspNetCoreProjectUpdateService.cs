/*
 * Writes a Nuget.Config beside an ASP.NET Core project. Package restores then look in three
 * sources, in this order: the installation's local packages folder, a DevExtreme folder when the
 * project asks for it, and nuget.org. Update returns false and writes nothing for other projects.
 * IsValid only checks that the packages folder exists.
 */
namespace ASPxDemosUpdater
{
    using System.IO;
    using System.Text;

    public class AspNetCoreProjectUpdateService : IProjectUpdateService
    {
        public AspNetCoreProjectUpdateService(string installationFolder)
        {
            this.InstallationFolder = installationFolder;
        }

        public string InstallationFolder { get; set; }

        public string PackagesFolder
        {
            get
            {
                return Path.Combine(this.InstallationFolder, "System\\Components\\packages");
            }
        }

        public bool IsValid
        {
            get
            {
                return Directory.Exists(this.PackagesFolder);
            }
        }

        /// <summary>
        /// Always true here, whereas the MVC services report true only when an MVC version was
        /// found.
        /// </summary>
        public bool RequirePatchDemos => true;

        public bool Update(string projectPath)
        {
            ProjectFileDocument projectDocument = new ProjectFileDocument(projectPath);
            if (!projectDocument.IsAspNetCoreProject())
            {
                return false;
            }

            // For a bare file name this is an empty string, and the config is then written to the
            // current directory.
            string projectDirectory = Path.GetDirectoryName(projectPath);

            StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n    <packageSources>");
            stringBuilder.AppendLine();
            stringBuilder.Append(this.AddPackageSourceString("DevExpressLocal", this.PackagesFolder));

            if (projectDocument.IsRequiresDevExtreme())
            {
                // The path is built by concatenation, so the .. segment stays in the written
                // value. For example, C:\X\Y gives
                // C:\X\Y\..\DevExtreme\System\DevExtreme\Bin\AspNetCore.
                stringBuilder.Append(this.AddPackageSourceString("DevExtreme", this.InstallationFolder + "\\..\\DevExtreme\\System\\DevExtreme\\Bin\\AspNetCore"));
            }

            stringBuilder.Append(this.AddPackageSourceString("nuget.org", "https://api.nuget.org/v3/index.json", "protocolVersion=\"3\" "));
            stringBuilder.Append("    </packageSources>\r\n</configuration>");

            // WriteAllText replaces any existing Nuget.Config wholesale, so any sources listed
            // there before are lost.
            File.WriteAllText(Path.Combine(projectDirectory, "Nuget.Config"), stringBuilder.ToString());

            return true;
        }

        private string AddPackageSourceString(string key, string value, string protocolVersion = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\t");
            // A null protocolVersion formats as nothing, giving <add key="k" value="v" />. The
            // nuget.org call passes a trailing space, so its line ends protocolVersion="3" />.
            sb.AppendFormat("<add key=\"{0}\" value=\"{1}\" {2}/>", key, value, protocolVersion);
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
