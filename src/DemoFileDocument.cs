/*
 * Base class for the XML project files the updater edits. A document is either loaded from a path
 * the first time Document is read, or handed in already built; Save writes it back only when a
 * path is known. Subclasses implement Update and draw on shared helpers. These turn an
 * MvcProjectContext into a map from reference names to target versions, a list of references to
 * drop for MVC 3, and assembly names with a trailing Mvc5 suffix trimmed when the target isn't
 * MVC5. GetResourceFileText reads text resources embedded in this assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace ASPxDemosUpdater {
    public abstract class DemoFileDocument {
        /// <summary>
        /// Null until Document is first read when the instance was built from a path; the
        /// XmlDocument constructor sets it at once.
        /// </summary>
        private XmlDocument document;

        public abstract void Update(MvcProjectContext projectContext);

        /// <summary>
        /// Rejects a null or empty path with ArgumentException; the file itself is not read until
        /// Document is first accessed.
        /// </summary>
        public DemoFileDocument(string path) {
            if (string.IsNullOrEmpty(path))                 
                throw new ArgumentException();
            DocumentPath = path;
        }
        /// <summary>
        /// Leaves DocumentPath null, so Save on such an instance writes nothing and edits stay in
        /// memory.
        /// </summary>
        internal DemoFileDocument(XmlDocument doc) {
            document = doc;
        }

        /// <summary>
        /// The first access parses the file at DocumentPath; later accesses reuse the same tree, so
        /// edits made by several methods accumulate until Save.
        /// </summary>
        internal protected XmlDocument Document {
            get {
                if(document == null) {
                    document = new XmlDocument();
                    document.Load(DocumentPath);
                }
                return document;
            }
        }
        protected string DocumentPath { get; private set; }

        public void Save() {
            if (!string.IsNullOrEmpty(DocumentPath)) {
                this.Document.Save(DocumentPath);
            }
        }
        /// <summary>
        /// The MVC reference name maps to the context's MvcVersion; the five other reference names
        /// all map to WebPagesVersion.
        /// </summary>
        protected IDictionary<string, Version> CreateUpgrageReferencesVersionsInfo(MvcProjectContext projectContext) {
            return new Dictionary<string, Version> {
                { MvcProjectUtils.SystemWebMvcRefName, projectContext.MvcVersion },
                { MvcProjectUtils.SystemWebRazorRefName, projectContext.WebPagesVersion },
                { MvcProjectUtils.SystemWebPagesRefName, projectContext.WebPagesVersion },
                { MvcProjectUtils.SystemWebPagesRazorRefName, projectContext.WebPagesVersion },
                { MvcProjectUtils.SystemWebPagesDeploymentRefName, projectContext.WebPagesVersion },
                { MvcProjectUtils.SystemWebHelpersRefName, projectContext.WebPagesVersion }
            };
        }
        /// <summary>
        /// Only an MVC 3 target drops references (the Razor, Web Pages Razor and deployment names);
        /// for any other major version the list is empty.
        /// </summary>
        protected IList<string> GetReferencesToRemove(MvcProjectContext projectContext) {
            List<string> referencesToRemove = new List<string>();
            if (projectContext.MvcVersion.Major == 3) {
                referencesToRemove.Add(MvcProjectUtils.SystemWebRazorRefName);
                referencesToRemove.Add(MvcProjectUtils.SystemWebPagesRazorRefName);
                referencesToRemove.Add(MvcProjectUtils.SystemWebPagesDeploymentRefName);
            }
            return referencesToRemove;
        }
        /// <summary>
        /// Each matching pattern has trailing '5' characters trimmed from its matched text, e.g.
        /// "...Web.Mvc5, Version=..." becomes "...Web.Mvc, Version=...". With no patterns (MVC5
        /// target) the name comes back unchanged.
        /// </summary>
        protected string UpdateAssemblyName(string fullAssemblyName, MvcProjectContext projectContext) {
            string result = fullAssemblyName;
            IEnumerable<Regex> namePatterns = CreateAssemblyNamePatterns(projectContext);
            foreach (Regex namePattern in namePatterns) {
                if (namePattern.IsMatch(fullAssemblyName)) {
                    result = namePattern.Replace(fullAssemblyName, m => m.Value.TrimEnd('5'));
                }
            }
            return result;
        }
        /// <summary>
        /// Patterns exist only when the target isn't MVC5; they match two assembly-name families
        /// ending in Mvc5, one of which allows any vN.N version segment.
        /// </summary>
        protected HashSet<Regex> CreateAssemblyNamePatterns(MvcProjectContext projectContext) {
            HashSet<Regex> result = new HashSet<Regex>();
            if (!projectContext.IsMvc5) {
                result.Add(new Regex(@"DevExpress.Dashboard.v\d+.\d+.Web.Mvc5"));
                result.Add(new Regex(@"DevExpress.Web.Mvc5"));
            }
            return result;
        }

        /// <summary>
        /// A missing resource gives a null stream, which makes the StreamReader constructor throw
        /// ArgumentNullException.
        /// </summary>
        protected internal static string GetResourceFileText(string resourceName) {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream)) {
                stream.Seek(0, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
