/*
 * Points the devExpress themes customThemeAssemblies attribute at the demo theme assembly named in
 * the web.config compilation assemblies. The change applies only when the current value already
 * mentions the demo theme. The file is saved only after such a change.
 */
using System;
using System.Linq;
using System.Xml;

namespace ASPxDemosUpdater {
    public class DemoThemeReferenceUpdater {
        const string DemoThemeMarker = "DevExpress.Web.DemoTheme";

        public static bool Update(string webconfigPath) {
            var webConfig = new WebConfigDocument(webconfigPath);
            return Update(webConfig);
        }

        /// <summary>
        /// Returns false without saving when the themes node or its attribute is missing, when the
        /// value lacks the marker, or when no compilation assembly matches. The whole attribute
        /// value is replaced, not just the matching entry.
        /// </summary>
        public static bool Update(WebConfigDocument webConfig) {
            var themesNode = webConfig.Document.SelectSingleNode("/configuration/devExpress/themes");
            if(themesNode != null) {
                var customThemeAssembliesAttr = themesNode.Attributes["customThemeAssemblies"];
                if(customThemeAssembliesAttr != null && customThemeAssembliesAttr.Value.Contains(DemoThemeMarker)) {
                    string correctDemoThemeReference = GetCorrectDemoThemeReference(webConfig.Document);
                    if(correctDemoThemeReference != null) {
                        customThemeAssembliesAttr.Value = correctDemoThemeReference;
                        webConfig.Save();
                        return true;
                    }
                }
            }
            return false;
        }

        static string GetCorrectDemoThemeReference(XmlDocument document) {
            string demoThemeReference = null;

            //Retrieve the necessary nodes
            XmlNodeList references = document.SelectNodes("/configuration/system.web/compilation/assemblies/add");
            // The loop does not stop at a match, so the last matching assembly entry is the one
            // returned.
            foreach(XmlNode reference in references) {
                var assemblyAtribute = reference.Attributes["assembly"];
                if(assemblyAtribute != null && !string.IsNullOrEmpty(assemblyAtribute.Value) && assemblyAtribute.Value.Contains(DemoThemeMarker)) {
                    demoThemeReference = assemblyAtribute.Value;
                }
            }
            return demoThemeReference;
        }
    }
}
