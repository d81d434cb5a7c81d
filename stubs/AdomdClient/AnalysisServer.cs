// Stand-in for a SQL Server Analysis Services server, used on builds off Windows.
// The server name is a folder on this machine; each database is a folder in it, and each object
// (cube, dimension, data source view) is an XML file of its definition under Cubes/, Dimensions/
// or DataSourceViews/. DISCOVER_XML_METADATA reads those files; the XMLA commands Create, Alter
// and Delete write them.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// Answers only DISCOVER_XML_METADATA and the XMLA Create, Alter and Delete commands, a small
    /// part of what Analysis Services accepts. No definition is checked against the engine's rules:
    /// Create and Alter store the given element as written, and Alter replaces the whole stored
    /// file.
    /// </summary>
    internal class AnalysisServer
    {
        private const string Engine = "http://schemas.microsoft.com/analysisservices/2003/engine";

        // object element name -> folder of its files; the restriction and reference names are the element name + "ID"
        private static readonly Dictionary<string, string> Folders = new Dictionary<string, string>
        {
            { "Cube", "Cubes" },
            { "Dimension", "Dimensions" },
            { "DataSourceView", "DataSourceViews" }
        };

        private readonly string folder;

        public AnalysisServer(string folder)
        {
            if (!Directory.Exists(folder))
            {
                throw new AdomdConnectionException("A connection cannot be made to the server '" + folder + "'.");
            }
            this.folder = folder;
        }

        public DataSet Discover(string schemaName, IDictionary<string, string> restrictions)
        {
            if (schemaName != "DISCOVER_XML_METADATA")
            {
                throw new AdomdErrorResponseException("The schema rowset " + schemaName + " is not supported.");
            }

            DataSet result = new DataSet();
            DataTable table = result.Tables.Add("rowsetTable");
            table.Columns.Add("METADATA");

            string database;
            restrictions.TryGetValue("DatabaseID", out database);
            string databaseFolder = Path.Combine(folder, database ?? string.Empty);
            if (string.IsNullOrEmpty(database) || !Directory.Exists(databaseFolder))
            {
                return result;
            }

            foreach (KeyValuePair<string, string> kind in Folders)
            {
                string id;
                if (restrictions.TryGetValue(kind.Key + "ID", out id))
                {
                    string file = ObjectFile(databaseFolder, kind.Key, id);
                    if (File.Exists(file))
                    {
                        table.Rows.Add(File.ReadAllText(file));
                    }
                    return result;
                }
            }

            table.Rows.Add(DatabaseDefinition(database, databaseFolder));
            return result;
        }

        public void Execute(string xmla)
        {
            XmlDocument command = new XmlDocument();
            command.LoadXml(xmla);
            XmlNamespaceManager ns = new XmlNamespaceManager(command.NameTable);
            ns.AddNamespace("e", Engine);
            XmlElement root = command.DocumentElement;
            XmlElement target = (XmlElement)root.SelectSingleNode(root.LocalName == "Create" ? "e:ParentObject" : "e:Object", ns);
            XmlElement definition = (XmlElement)root.SelectSingleNode("e:ObjectDefinition/*", ns);
            if (target == null || target["DatabaseID", Engine] == null)
            {
                throw new AdomdErrorResponseException("The " + root.LocalName + " command names no database.");
            }

            string databaseFolder = Path.Combine(folder, target["DatabaseID", Engine].InnerText);
            if (!Directory.Exists(databaseFolder))
            {
                throw new AdomdErrorResponseException("The database '" + target["DatabaseID", Engine].InnerText + "' does not exist.");
            }

            switch (root.LocalName)
            {
                case "Create":
                    string file = ObjectFile(databaseFolder, definition.LocalName, definition["ID", Engine].InnerText);
                    if (File.Exists(file))
                    {
                        throw new AdomdErrorResponseException("The " + definition.LocalName + " with the ID of '" + definition["ID", Engine].InnerText + "' already exists.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, definition.OuterXml);
                    break;
                case "Alter":
                    File.WriteAllText(ExistingObjectFile(databaseFolder, target), definition.OuterXml);
                    break;
                case "Delete":
                    File.Delete(ExistingObjectFile(databaseFolder, target));
                    break;
                default:
                    throw new AdomdErrorResponseException("The command " + root.LocalName + " is not supported.");
            }
        }

        private static string ExistingObjectFile(string databaseFolder, XmlElement objectReference)
        {
            XmlElement id = (XmlElement)objectReference.LastChild;
            string kind = id.LocalName.Substring(0, id.LocalName.Length - 2);
            string file = ObjectFile(databaseFolder, kind, id.InnerText);
            if (!File.Exists(file))
            {
                throw new AdomdErrorResponseException("The " + kind + " with the ID of '" + id.InnerText + "' does not exist.");
            }
            return file;
        }

        private static string ObjectFile(string databaseFolder, string kind, string id)
        {
            if (!Folders.ContainsKey(kind))
            {
                throw new AdomdErrorResponseException("Objects of the type " + kind + " are not supported.");
            }
            return Path.Combine(databaseFolder, Folders[kind], id + ".xml");
        }

        // the database with the ID and Name of each of its objects (ObjectExpansion ExpandObject)
        private static string DatabaseDefinition(string database, string databaseFolder)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Database", Engine);
            doc.AppendChild(root);
            root.AppendChild(doc.CreateElement("ID", Engine)).InnerText = database;
            root.AppendChild(doc.CreateElement("Name", Engine)).InnerText = database;

            foreach (KeyValuePair<string, string> kind in Folders)
            {
                XmlElement collection = doc.CreateElement(kind.Value, Engine);
                root.AppendChild(collection);
                string kindFolder = Path.Combine(databaseFolder, kind.Value);
                IEnumerable<string> files = Directory.Exists(kindFolder) ? Directory.GetFiles(kindFolder, "*.xml").OrderBy(f => f) : Enumerable.Empty<string>();
                foreach (string file in files)
                {
                    XmlDocument definition = new XmlDocument();
                    definition.Load(file);
                    XmlElement item = doc.CreateElement(kind.Key, Engine);
                    item.AppendChild(doc.CreateElement("ID", Engine)).InnerText = definition.DocumentElement["ID", Engine].InnerText;
                    item.AppendChild(doc.CreateElement("Name", Engine)).InnerText = definition.DocumentElement["Name", Engine].InnerText;
                    collection.AppendChild(item);
                }
            }
            return doc.OuterXml;
        }
    }
}
