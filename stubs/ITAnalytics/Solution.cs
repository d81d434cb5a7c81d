// Stand-in for the IT Analytics solution (Symantec's product, installed on the platform; not served).
// The utility loads it by the name in the CMDB's Class row and calls these members by reflection.
// Its maps are data: DependencyMap.xml and CubesMap.xml in the application's folder.
using System;
using System.IO;
using Altiris.NS.ContextManagement;
using Microsoft.AnalysisServices.AdomdClient;

namespace Altiris.ITAnalytics
{
    public class Definition
    {
        // each cube's data source view: /DependencyMap/Cubes/Cube[@ID]/Dependency/@DependentDsvID
        public string GetMap()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DependencyMap.xml"));
        }

        // the dimensions that come with each cube: /ASDB/Cubes/Cube[@ID]/Dimensions/Dimension[@ID]
        public string GetCubesMap()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CubesMap.xml"));
        }
    }

    public class ASDatabase
    {
        private readonly string server;
        private readonly string database;

        public ASDatabase(string server, string database)
        {
            this.server = server;
            this.database = database;
        }

        public void ExecXmla(string xmla)
        {
            using (AdomdConnection connection = new AdomdConnection("Data Source=" + server))
            {
                connection.Open();
                new AdomdCommand(xmla, connection).ExecuteNonQuery();
            }
        }

        public bool DataSourceViewExists(string dsv)
        {
            using (AdomdConnection connection = new AdomdConnection("Data Source=" + server))
            {
                connection.Open();
                AdomdRestrictionCollection restrictions = new AdomdRestrictionCollection();
                restrictions.Add("DatabaseID", database);
                restrictions.Add("DataSourceViewID", dsv);
                restrictions.Add("ObjectExpansion", "ObjectProperties");
                return connection.GetSchemaDataSet("DISCOVER_XML_METADATA", restrictions).Tables[0].Rows.Count > 0;
            }
        }
    }

    public class SQLDatabase
    {
        // the value's text, "" when there is no row
        public string ExecuteScalar(string sql)
        {
            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                object value = context.CreateCommand(sql).ExecuteScalar();
                return value == null ? string.Empty : value.ToString();
            }
        }
    }
}
