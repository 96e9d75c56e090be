/*
 * Loads a .nuspec file as XML and exposes its dependency elements as anonymous objects holding Id
 * and Version strings, read lazily as the caller enumerates. Every dependency element in the
 * document is returned, whichever group it sits in, and a missing attribute becomes an empty
 * string.
 */
namespace ASPxDemosUpdater {
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class NuspecDocument {
        public NuspecDocument(string filePath) {
            if(string.IsNullOrEmpty(filePath)) {
                throw new ArgumentNullException();
            }
            this.Document = CreateDocument(filePath);
        }
        protected XmlDocument Document { get; private set; }

        public IEnumerable<object> GetDependeciesInfo() {
            var items = Document.GetElementsByTagName("dependency");
            foreach(XmlNode item in items) {
                yield return new {
                    Id = GetAttributeValue(item, "id"),
                    Version = GetAttributeValue(item, "version")
                };
            }
        }

        #region protected
        protected virtual XmlDocument CreateDocument(string fileName) {
            var doc = new XmlDocument();
            // With no resolver, external DTDs or entities that the file references are not fetched
            // during Load.
            doc.XmlResolver = null;
            doc.Load(fileName);
            return doc;
        }
        static string GetAttributeValue(XmlNode element, string attribute) {
            var attr = element.Attributes[attribute];
            if(attr == null)
                return string.Empty;
            return attr.Value;
        }
        #endregion
    }
}
