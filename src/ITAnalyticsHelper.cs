/*
 * Connects the utility to the analytics installation: it reads the Analysis Services server and
 * database names from the registry and loads a core assembly whose name is stored in the Class
 * table. It creates the Definition, ASDatabase and SQLDatabase types from that assembly and calls
 * their methods by reflection. The constructor must succeed first, because it sets both the
 * assembly and the type prefix that every reflected call prepends to its type name. Object
 * definitions and the cube list are read directly over ADOMD through DISCOVER_XML_METADATA, with
 * the engine namespace stripped so callers can use unprefixed XPath. Most methods log errors and
 * rethrow them. The registry read and LogConfigEvent only log.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Altiris.NS.ContextManagement;
using Altiris.NS.Logging;
using Altiris.NS.ResourceManagement;
using Microsoft.Win32;
using Microsoft.AnalysisServices.AdomdClient;
using System.Xml;
using Altiris.NS.Security;


namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    class ITAnalyticsHelper
    {
        /// <summary>
        /// Full assembly name read from the Class table. type is the text before its first comma,
        /// for example "My.Solution" from "My.Solution, Version=...", and it serves as the
        /// namespace prefix for the reflected types.
        /// </summary>
        private string coreITAAssemblyName = String.Empty;
        private string type = String.Empty;

        /// <summary>
        /// Stays String.Empty when the registry key is missing, and then the ADOMD connection
        /// strings name no server.
        /// </summary>
        private string m_ASServer = String.Empty;
        public string ASServer { get { return m_ASServer; } }

        private string m_ASDatabase = String.Empty;
        public string ASDatabase { get { return m_ASDatabase; } }

        private Guid m_ThreadID = Guid.Empty;
        public Guid ThreadID { get { return m_ThreadID; } set { m_ThreadID = value; } }

        /// <summary>
        /// Set only by a successful constructor. Every reflection call goes through it.
        /// </summary>
        Assembly am = null;


        public ITAnalyticsHelper()
        {
            try
            {
                // A missing value makes ToString throw. Any exception here is logged and not
                // rethrown, so construction continues with whatever names were read.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Altiris\\AIM\\Configuration\\ITAConfiguration"))
                {
                    if (key != null)
                    {
                        this.m_ASServer = key.GetValue("ITAAnalysisServerName").ToString();
                        this.m_ASDatabase = key.GetValue("ITAAnalysisServerDatabaseName").ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("Exception in OnLoad", e);
            }

            DataTable dt = new DataTable();
            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                //Determine persisted assembly name
                try
                {    
                    // Takes the first matching row. No row makes Rows[0] throw, and an assembly
                    // name with no comma makes Substring throw. Both are logged and rethrown, so
                    // the constructor fails.
                    string sql = "SELECT top 1 Assembly from Class where Type like 'Altiris.ITAnalytics.ITAnalyticsSolution'";
                    SqlDataAdapter da = (SqlDataAdapter)context.CreateDataAdapter(sql);
                    da.Fill(dt);

                    coreITAAssemblyName = dt.Rows[0]["Assembly"].ToString();
                    type = coreITAAssemblyName.Substring(0, coreITAAssemblyName.IndexOf(","));

                    am = Assembly.Load(coreITAAssemblyName);
                }
                catch (Exception e)
                {
                    Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Calls the parameterless GetMap on a new Definition instance. It removes the UTF-8 XML
        /// declaration, with or without a space before "?&gt;", so the result can be embedded in
        /// other XML.
        /// </summary>
        public string GetMap()
        {
            string strMap = String.Empty;

            try
            {
                object o = am.CreateInstance(type + ".Definition");
                strMap = o.GetType().InvokeMember("GetMap", BindingFlags.InvokeMethod, null, o, null).ToString();
                strMap = strMap.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                strMap = strMap.Replace("<?xml version=\"1.0\" encoding=\"utf-8\" ?>", "");
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }

            return strMap;
        }

        /// <summary>
        /// Same as GetMap, except that the security context is set before the call.
        /// </summary>
        public string GetCubesMap()
        {
            string strMap = String.Empty;

            try
            {
                object o = am.CreateInstance(type + ".Definition");
                //Set security context prior to invoking
                SecurityContextManager.SetContextData();
                strMap = o.GetType().InvokeMember("GetCubesMap", BindingFlags.InvokeMethod, null, o, null).ToString();
                strMap = strMap.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                strMap = strMap.Replace("<?xml version=\"1.0\" encoding=\"utf-8\" ?>", "");
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }

            return strMap;
        }

        /// <summary>
        /// Creates a new ASDatabase instance for each call, constructed with the server and
        /// database names. The type name is matched ignoring case. The XMLA text is then passed to
        /// its ExecXmla method.
        /// </summary>
        public void ExecXmla(string strXmla)
        {
            object o;

            try
            {
                o = am.CreateInstance(type + ".ASDatabase", true, BindingFlags.CreateInstance, null, new object[] { this.ASServer, this.ASDatabase }, System.Globalization.CultureInfo.CurrentCulture, new object[] { });
                o.GetType().InvokeMember("ExecXmla", BindingFlags.InvokeMethod, null, o, new object[] { strXmla });
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }
        }

        /// <summary>
        /// Uses the same ASDatabase construction as ExecXmla. The reflected result is converted to
        /// bool.
        /// </summary>
        public bool DataSourceViewExists(string strDSV)
        {
            bool fExists = false;
            object o;
            try
            {
                o = am.CreateInstance(type + ".ASDatabase", true, BindingFlags.CreateInstance, null, new object[] { this.ASServer, this.ASDatabase }, System.Globalization.CultureInfo.CurrentCulture, new object[] { });
                fExists = Convert.ToBoolean(o.GetType().InvokeMember("DataSourceViewExists", BindingFlags.InvokeMethod, null, o, new object[] { strDSV }));
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }

            return fExists;
        }

        /// <summary>
        /// Runs the query through a new SQLDatabase instance. The result is returned as its
        /// ToString text.
        /// </summary>
        public string ExecuteScalar(string strSql)
        {
            string strValue = String.Empty;
            object o;

            try
            {
                o = am.CreateInstance(type + ".SQLDatabase");
                strValue = o.GetType().InvokeMember("ExecuteScalar", BindingFlags.InvokeMethod, null, o, new object[] { strSql }).ToString();
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }

            return strValue;
        }

        /// <summary>
        /// Restricts the discover request to this database, the given object type and ID, and full
        /// expansion. Each returned row replaces the document, so the last row wins. The exact
        /// default-namespace attribute text is removed so that unprefixed XPath matches.
        /// </summary>
        public string GetASObjectDefinition(string ObjectType, string ObjectName)
        {
            XmlDocument objXML = new XmlDocument();
            objXML.XmlResolver = null;

            try
            {
                using (AdomdConnection cnn = new AdomdConnection("Data Source=" + this.m_ASServer))
                {
                    cnn.Open();
                    AdomdRestrictionCollection restrictions = new AdomdRestrictionCollection();
                    restrictions.Add("DatabaseID", this.m_ASDatabase);
                    restrictions.Add(ObjectType, ObjectName);
                    restrictions.Add("ObjectExpansion", "ExpandFull");

                    DataSet XmlaDataView = cnn.GetSchemaDataSet("DISCOVER_XML_METADATA", restrictions);

                    foreach (DataRow row in XmlaDataView.Tables[0].Rows)
                    {
                        objXML.LoadXml(row[0].ToString().Replace(" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"", ""));
                    }
                    cnn.Close();
                }
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                throw e;
            }

            return objXML.OuterXml;
        }

        /// <summary>
        /// Lists the database's cubes with ExpandObject and fetches each cube's full definition. It
        /// keeps only cubes that have a dimension with DimensionID Computer or ID Asset, and
        /// returns them sorted by name with the name in both columns.
        /// </summary>
        public DataSet GetDatabaseCubes()
        {
            DataSet dsValues = new DataSet();
            DataSet dsReturn = new DataSet();

            using (AdomdConnection cnn = new AdomdConnection(String.Format(@"Data Source={0:s};Initial Catalog={1:s}", this.ASServer, this.ASDatabase)))
            {
                try
                {
                    cnn.Open();

                    AdomdRestrictionCollection restrictions = new AdomdRestrictionCollection();
                    restrictions.Add("DatabaseID", this.m_ASDatabase);
                    restrictions.Add("ObjectExpansion", "ExpandObject");

                    DataSet ds = cnn.GetSchemaDataSet("DISCOVER_XML_METADATA", restrictions);

                    //Create the return dataset
                    dsValues.Tables.Add("Cubes");
                    dsValues.Tables["Cubes"].Columns.Add("CUBE_NAME");
                    dsValues.Tables["Cubes"].Columns.Add("DISPLAY_CUBE_NAME");

                    dsReturn.Tables.Add("Cubes");
                    dsReturn.Tables["Cubes"].Columns.Add("CUBE_NAME");
                    dsReturn.Tables["Cubes"].Columns.Add("DISPLAY_CUBE_NAME");

                    //Exit the method when no rows are present
                    if (ds.Tables[0].Rows.Count == 0) return dsValues;

                    //Load the result into an xmldocument
                    string strDBXML = ds.Tables[0].Rows[0]["METADATA"].ToString();
                    XmlDocument xmlDB = new XmlDocument();
                    xmlDB.XmlResolver = null;
                    xmlDB.LoadXml(strDBXML.Replace(" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"", ""));

                    //Create an xmlDocument for each cube beneath the Database node
                    //If Cube.Dimensions does not have any Dimensions with DimensionID = 'Computer' or ID = 'Asset', 
                    //Do not add it to the dataset.

                    XmlDocument objXML = new XmlDocument();
                    objXML.XmlResolver = null;
                    foreach (XmlNode node in xmlDB.SelectNodes("/Database/Cubes/Cube"))
                    {
                        objXML.LoadXml(GetASObjectDefinition("CubeID", node.SelectSingleNode("Name").InnerText));

                        // The path starts at the document root, so it matches only Dimension
                        // children of the root Cube element.
                        if (objXML.SelectNodes(String.Format("Cube/Dimensions/Dimension[DimensionID='{0:s}' or ID='{1:s}']", "Computer", "Asset")).Count == 0)
                        {
                            continue;
                        }
                        else
                        {
                            DataRow dr = dsValues.Tables["Cubes"].NewRow();
                            dr["CUBE_NAME"] = node.SelectSingleNode("Name").InnerText;
                            dr["DISPLAY_CUBE_NAME"] = node.SelectSingleNode("Name").InnerText;
                            dsValues.Tables["Cubes"].Rows.Add(dr);
                        }
                    }

                    //Add to the return dataset, ordered by CUBE_NAME
                    DataRow[] drSorted = dsValues.Tables["Cubes"].Select("", "CUBE_NAME ASC");

                    for (int x = 0; x < drSorted.Length; x++)
                    {
                        DataRow dr = dsReturn.Tables["Cubes"].NewRow();
                        dr["CUBE_NAME"] = drSorted[x][0].ToString();
                        dr["DISPLAY_CUBE_NAME"] = drSorted[x][0].ToString();
                        dsReturn.Tables["Cubes"].Rows.Add(dr);
                    }

                }
                catch (Exception e)
                {
                    Altiris.NS.Logging.EventLog.ReportException("ITAnalyticsCubeExtensionUtility Exception", e);
                    throw e;
                }
                finally
                {
                    cnn.Close();
                }
            }

            return dsReturn;
        }

        /// <summary>
        /// Truncates Type and Target to 255 characters and Description to 2000. Those length checks
        /// run outside the try, so the three strings must not be null. An empty ThreadID is
        /// replaced with a new Guid for that call only.
        /// </summary>
        public void LogConfigEvent(Guid ThreadID, string Type, string Target, string Description)
        {
            if (Type.Length > 255) Type = Type.Substring(0, 255);
            if (Target.Length > 255) Target = Target.Substring(0, 255);
            if (Description.Length > 2000) Description = Description.Substring(0, 2000);

            try
            {
                if (ThreadID == Guid.Empty)
                {
                    ThreadID = Guid.NewGuid();
                }

                DataClassRow rowTransaction = new DataClassRow();
                rowTransaction.AddColumn(new DataClassColumn("ThreadID", ThreadID.ToString()));
                rowTransaction.AddColumn(new DataClassColumn("Type", Type));
                rowTransaction.AddColumn(new DataClassColumn("Target", Target));
                rowTransaction.AddColumn(new DataClassColumn("Description", Description));

                // Writes the description to the log and inserts a row into the event data class
                // with the given Guid. Any failure is reported as an error and is not thrown.
                Altiris.NS.Logging.EventLog.ReportInfo(Description);
                Altiris.NS.Logging.EventLog.InsertEvent(new Guid("1aa6bee5-6a06-422e-a077-b1eb989af8cc"), rowTransaction);
            }
            catch (Exception e)
            {
                Altiris.NS.Logging.EventLog.ReportError("IT Analytics Config Event Log Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the security context, then runs the stored procedure and loads the item with the
        /// same Guid. Any failure becomes an exception with the permissions message. Otherwise it
        /// returns true, so it never returns false.
        /// </summary>
        public static bool RequirementsMet()
        {
            Altiris.NS.Security.SecurityContextManager.SetContextData();
            try
            {
                using (DatabaseContext context = DatabaseContext.GetContext())
                {
                    SqlCommand cmd = (SqlCommand)context.CreateCommand("exec spItemClassGet 'ce7c50d0-7f50-413d-bb4a-44e28b60245a'");
                    cmd.ExecuteNonQuery();
                }
                Altiris.NS.ItemManagement.Item.GetItem(new Guid("ce7c50d0-7f50-413d-bb4a-44e28b60245a"));
            }
            catch
            {
                throw new Exception("Current user is not a member of the db_owner role for the Symantec_CMDB or the user is not a member of the Symantec Administrators role.");
            }
            return true;
        }

    }
}
