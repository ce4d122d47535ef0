// Stands in for the Windows COM+ catalog (the COMAdmin interop types), which is not here. The
// catalog is one XML file: the path in COMADMIN_CATALOG, else COMAdmin/catalog.xml under the
// common application data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace COMAdmin
{
    public class COMAdminCatalogClass
    {
        /// <summary>
        /// Unlike the real COM+ catalog, which offers several top-level collections, this stub
        /// gives only Applications and throws ArgumentException for any other name.
        /// </summary>
        public object GetCollection(string name)
        {
            if (name != "Applications")
                throw new ArgumentException("This catalog holds only the Applications collection.");
            return new COMAdminCatalogCollection();
        }
    }

    public class COMAdminCatalogCollection : IEnumerable
    {
        XDocument doc = null;
        List<COMAdminCatalogObject> items = new List<COMAdminCatalogObject>();

        public void Populate()
        {
            doc = Catalog.Load();
            items = doc.Root.Elements("application").Select(e => new COMAdminCatalogObject(e)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Returns nothing, where the real SaveChanges returns the number of changes; before
        /// Populate it writes nothing.
        /// </summary>
        public void SaveChanges()
        {
            if (doc != null) Catalog.Save(doc);
        }
    }

    public class COMAdminCatalogObject
    {
        XElement app;

        internal COMAdminCatalogObject(XElement iapp) { app = iapp; }

        public object Name { get { return (string)app.Attribute("name"); } }

        public void set_Value(string name, object value)
        {
            Catalog.SetValue(app, name, value);
        }
    }

    /// <summary>
    /// The catalog file: an application element per application, holding its value and
    /// component elements.
    /// </summary>
    internal static class Catalog
    {
        static string FileName
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("COMADMIN_CATALOG");
                if (!string.IsNullOrEmpty(path)) return path;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "COMAdmin", "catalog.xml");
            }
        }

        public static XDocument Load()
        {
            if (File.Exists(FileName)) return XDocument.Load(FileName);
            return new XDocument(new XElement("catalog"));
        }

        public static void Save(XDocument doc)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(FileName));
            Directory.CreateDirectory(dir);
            doc.Save(FileName);
        }

        public static XElement Application(XDocument doc, string name)
        {
            return doc.Root.Elements("application").FirstOrDefault(e => (string)e.Attribute("name") == name);
        }

        public static void SetValue(XElement app, string name, object value)
        {
            app.Elements("value").Where(e => (string)e.Attribute("name") == name).Remove();
            app.Add(new XElement("value", new XAttribute("name", name), Convert.ToString(value)));
        }
    }
}
