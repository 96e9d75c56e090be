/*
 * Rewrites a web.config for a given MVC version and then saves it. Unless Internal is set, it
 * replaces the runtime binding section with one built from an embedded template, and it updates
 * the webpages:Version key, the compilation assembly names and targetFramework. In every case it
 * rewrites version numbers of known references by regex over the whole XML text. That step runs
 * last because it reloads the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ASPxDemosUpdater {
    public class WebConfigDocument : DemoFileDocument {
        public WebConfigDocument(string path) : base(path) { }

        internal WebConfigDocument(XmlDocument document) : base(document) { }

        /// <summary>
        /// When true, Update skips the four configuration-level steps and only rewrites reference
        /// versions.
        /// </summary>
        public bool Internal { get; set; }

        public override void Update(MvcProjectContext projectContext) {
            if(!Internal) {
                UpdateAssemblyBindingSection(projectContext);
                UpdateWebPagesKey(projectContext);
                UpdateDevExpressWebMvcAssemblies(projectContext);
                UpdateTargeFrameworkVersion(projectContext);
            }
            UpdateAssemblyReferenceVersions(projectContext);
            Save();
        }

        protected virtual void UpdateAssemblyBindingSection(MvcProjectContext projectContext) {
            XmlNodeList configurationElements = Document.GetElementsByTagName("configuration");
            if(configurationElements != null && (configurationElements.Count > 0)) {
                // The section is built in a separate XmlDocument, so it must be imported before it
                // can be inserted here.
                XmlNode updatedAssemblyBindingSection = Document.ImportNode(GetAssemblyBindingSection(projectContext), true);
                XmlElement configContent = configurationElements[0] as XmlElement;
                if(configContent != null) {
                    // Replaces the first child named runtime, matched case-insensitively. If there
                    // is none, the section is appended instead.
                    XmlNode oldAssemblyBindingSection = configContent.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => string.Equals(n.Name, "runtime", StringComparison.InvariantCultureIgnoreCase));
                    if(oldAssemblyBindingSection != null) {
                        configContent.ReplaceChild(updatedAssemblyBindingSection, oldAssemblyBindingSection);
                        return;
                    }
                }
                configurationElements[0].AppendChild(updatedAssemblyBindingSection);
            }
        }

        XmlNode GetAssemblyBindingSection(MvcProjectContext projectContext) {
            XmlDocument document = new XmlDocument();
            // The template is chosen by major version. For example, MVC 5 uses
            // ASPxDemosUpdater.RedirectSectionMvc5.xml.
            string fileName = string.Format("ASPxDemosUpdater.RedirectSectionMvc{0}.xml", projectContext.MvcVersion.Major);
            string redirectSectionTemplate = GetResourceFileText(fileName);
            // {0} receives the MVC version, fixed to x.0.0.0 for MVC 3, and {1} receives the
            // WebPages version. Literal braces in the template must be doubled.
            string resourceContent = string.Format(redirectSectionTemplate, GetCorrectedMvcVersion(projectContext.MvcVersion), projectContext.WebPagesVersion);
            document.LoadXml(resourceContent);
            return document.GetElementsByTagName("runtime")[0];
        }

        protected void UpdateWebPagesKey(MvcProjectContext projectContext) {
            XmlNode webPagesKeyNode = Document.SelectSingleNode("/configuration/appSettings/add[@key='webpages:Version']");
            if(webPagesKeyNode != null) {
                // MVC 5 gives the value 3.0.0.0.
                webPagesKeyNode.Attributes["value"].Value = projectContext.WebPagesVersion.ToString(4);
            }
        }

        protected void UpdateDevExpressWebMvcAssemblies(MvcProjectContext projectContext) {
            XmlNodeList devExpressAssemblyNodes = Document.SelectNodes("/configuration/system.web/compilation/assemblies/add");
            foreach(XmlNode devExpressAssemblyNode in devExpressAssemblyNodes) {
                var includeAttribute = devExpressAssemblyNode.Attributes["assembly"];
                if(includeAttribute != null && !string.IsNullOrEmpty(includeAttribute.Value)) {
                    includeAttribute.Value = UpdateAssemblyName(includeAttribute.Value, projectContext);
                }
            }
        }

        protected void UpdateTargeFrameworkVersion(MvcProjectContext projectContext) {
            XmlNode targetFrameworkNode = Document.SelectSingleNode("/configuration/system.web/compilation");
            if(targetFrameworkNode != null) {
                // 4.7.2 is not below 4.7, so it is written with three parts as 4.7.2. 4.0 is
                // written with two parts as 4.0.
                targetFrameworkNode.Attributes["targetFramework"].Value = projectContext.TargetFramework.ToString(projectContext.TargetFramework < new Version(4, 7) ? 2 : 3);
            }
        }

        protected void UpdateAssemblyReferenceVersions(MvcProjectContext projectContext) {
            IDictionary<string, Version> upgradedReferencesVersions = CreateUpgrageReferencesVersionsInfo(projectContext);
            if(upgradedReferencesVersions.ContainsKey(MvcProjectUtils.SystemWebMvcRefName)) {
                // Applies the same MVC 3 normalisation used for the binding template.
                upgradedReferencesVersions[MvcProjectUtils.SystemWebMvcRefName] = GetCorrectedMvcVersion(upgradedReferencesVersions[MvcProjectUtils.SystemWebMvcRefName]);
            }
            foreach(KeyValuePair<string, Version> pair in upgradedReferencesVersions) {
                var regex = new Regex(pair.Key + @", Version=(\d+)(.\d+){3}");
                // Setting InnerXml reparses the entire document on each pass, so node objects
                // taken before this step no longer belong to it.
                Document.InnerXml = regex.Replace(Document.InnerXml, pair.Key + ", Version=" + pair.Value.ToString(4));
            }
        }

        /// <summary>
        /// Only MVC 3 is reduced to major.0.0.0, so 3.0.20105.1 becomes 3.0.0.0. Other versions
        /// pass through unchanged.
        /// </summary>
        Version GetCorrectedMvcVersion(Version mvcVersion) {
            if(mvcVersion.Major == 3)
                return new Version(mvcVersion.Major, 0, 0, 0);
            return mvcVersion;
        }
    }
}
