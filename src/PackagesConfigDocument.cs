/*
 * Rewrites a package list file. Each package element whose id matches a supplied package gets that
 * package's version and the context's target framework, then the file is saved. Only the
 * two-argument Update does work; the one-argument override throws NotSupportedException.
 */
using System;
using System.Linq;
using System.Xml;

namespace ASPxDemosUpdater {
    public class PackagesConfigDocument : DemoFileDocument {
        public PackagesConfigDocument(string path) : base(path) { }
        internal PackagesConfigDocument(XmlDocument document) : base(document) { }

        public void Update(MvcProjectContext projectContext, System.Collections.Generic.IEnumerable<Package> packages) {
            var packageNodes = Document.GetElementsByTagName("package").OfType<XmlNode>();
            foreach (XmlNode node in packageNodes) {
                // A package element without an id attribute is compared as an empty id.
                string id = node.Attributes["id"] != null ? node.Attributes["id"].Value : string.Empty;
                // When several supplied packages share an id, the first one wins.
                Package package = packages.FirstOrDefault(p => p.Id == id);
                if (package != null) {
                    // Attributes are only overwritten, never added, so an element lacking version
                    // or targetFramework stays without it.
                    if (node.Attributes["version"] != null) {
                        node.Attributes["version"].Value = package.Version.ToString();
                    }
                    if (node.Attributes["targetFramework"] != null) {
                        node.Attributes["targetFramework"].Value = projectContext.PackageTargetFramework;
                    }
                }
            }
            Save();
        }
        public override void Update(MvcProjectContext projectContext) {
            throw new NotSupportedException();
        }
    }
}
