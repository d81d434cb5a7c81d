/*
 * Builds a SQL view that gathers a user-defined CMDB table's rows from the local database and from
 * matching linked servers, and registers that view as a table in an Analysis Services data source
 * view. The table name, dimension name and column rows all come from the shared DataClass, and
 * every generated query and schema element is derived from them. BuildUserDefinedDSV must run
 * before AlterDSV: it recreates the view and creates the empty "User Defined" data source view if
 * it is missing, and AlterDSV then adds a query-based table that selects from that view.
 * RemoveNamedQuery reverses this: it removes the table, deletes the data source view once it holds
 * no tables, and drops the SQL view. All XMLA and scalar SQL calls go through the one
 * ITAnalyticsHelper created in the constructor.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using Altiris.NS.ContextManagement;
using System.Xml;
using Altiris.NS.Logging;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    /// <summary>
    /// Holds one DataClass and builds all of its SQL and XMLA text from it, so one instance serves
    /// one user-defined table.
    /// </summary>
    public class DSV
    {
        /// <summary>
        /// Supplies TableName, DimensionName and the Columns rows (read for COLUMN_NAME, DATA_TYPE
        /// and CHARACTER_MAXIMUM_LENGTH) that every query property and AlterDSV use.
        /// </summary>
        DataClass dataClass = null;
        ITAnalyticsHelper myITAHelper = null;

        /// <summary>
        /// The helper's constructor reads the registry and loads an assembly, and it rethrows a
        /// failure to load that assembly, so building a DSV can throw.
        /// </summary>
        public DSV(DataClass dataClass)
        {
            this.dataClass = dataClass;
            myITAHelper = new ITAnalyticsHelper();
        }

        /// <summary>
        /// Outer column list used when wrapping an OPENQUERY call. Any DATA_TYPE containing "char"
        /// (char, varchar, nchar, nvarchar) is converted to the current database's collation and
        /// keeps its name. Example: Name nvarchar and Size int give "_ResourceGuid,[Name] COLLATE
        /// DATABASE_DEFAULT as [Name],[Size]".
        /// </summary>
        public String SelectColumnClause
        {
            get
            {
                String strSelect = "_ResourceGuid";

                foreach (DataRow dr in dataClass.Columns)
                {
                    if (dr["DATA_TYPE"].ToString().Contains("char"))
                    {
                        strSelect = strSelect + "," + QuoteName(dr["COLUMN_NAME"].ToString()) + " COLLATE DATABASE_DEFAULT as " + QuoteName(dr["COLUMN_NAME"].ToString());
                    }
                    else
                    {
                        strSelect = strSelect + "," + QuoteName(dr["COLUMN_NAME"].ToString());
                    }
                }

                return strSelect;
            }
        }

        /// <summary>
        /// Selects the columns straight from the source table, with _ResourceGuid first and
        /// unbracketed. Example: "select _ResourceGuid,[Name],[Size] from [MyTable]". BuildSQLView
        /// uses it as the local part of the view and, with its quotes doubled, as the text sent
        /// through OPENQUERY.
        /// </summary>
        public String SelectQuery
        {
            get
            {
                string strSelect = "select _ResourceGuid";

                foreach (DataRow dr in dataClass.Columns)
                {
                    strSelect = strSelect + "," + QuoteName(dr["COLUMN_NAME"].ToString());
                }

                strSelect = strSelect + " from " + QuoteName(dataClass.TableName);

                return strSelect;
            }
        }

        /// <summary>
        /// Same column list as SelectQuery, but it reads from the view that BuildSQLView creates,
        /// so both must build the name the same way. Spaces are removed from the dimension name:
        /// "Disk Usage" becomes [vITAnalytics_CMDB_UD_DiskUsage].
        /// </summary>
        public String NamedQuery
        {
            get
            {
                string strSelect = "select _ResourceGuid";

                foreach (DataRow dr in dataClass.Columns)
                {
                    strSelect = strSelect + "," + QuoteName(dr["COLUMN_NAME"].ToString());
                }

                strSelect = strSelect + " from " + QuoteName("vITAnalytics_CMDB_UD_" + dataClass.DimensionName.Replace(" ", ""));

                return strSelect;
            }
        }

        /// <summary>
        /// Sends an XMLA Delete for the "User Defined" data source view only when it exists, so a
        /// repeated call sends nothing. The catch passes any exception on unchanged.
        /// </summary>
        public void DeleteUserDefinedDSV()
        {
            try
            {
                if (myITAHelper.DataSourceViewExists("User Defined"))
                {
                    string strXmla = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                                        "<Object>" +
                                        "<DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                                        "<DataSourceViewID>User Defined</DataSourceViewID>" +
                                        "</Object>" +
                                        "</Delete>";

                    myITAHelper.ExecXmla(strXmla);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Recreates the SQL view first, so a failure there stops before any data source view is
        /// created. The "User Defined" data source view is then created only if absent, with an
        /// empty table list for AlterDSV to fill. Errors are logged and rethrown.
        /// </summary>
        public void BuildUserDefinedDSV()
        {
            try
            {
                BuildSQLView();

                if (!myITAHelper.DataSourceViewExists("User Defined"))
                {
                    // The xs:choice element is the container that AlterDSV and RemoveNamedQuery
                    // later add table elements to and remove them from. The view is bound to the
                    // data source with ID ITAnalytics.
                    string strXmla = "<Create xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                            "    <ParentObject>" +
                            "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                            "    </ParentObject>" +
                            "    <ObjectDefinition>" +
                            "        <DataSourceView xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:ddl2=\"http://schemas.microsoft.com/analysisservices/2003/engine/2\" xmlns:ddl2_2=\"http://schemas.microsoft.com/analysisservices/2003/engine/2/2\">" +
                            "            <ID>User Defined</ID>" +
                            "            <Name>User Defined</Name>" +
                            "            <DataSourceID>ITAnalytics</DataSourceID>" +
                            "            <Schema>" +
                            "                <xs:schema id=\"Altiris\" xmlns=\"\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:msdata=\"urn:schemas-microsoft-com:xml-msdata\" xmlns:msprop=\"urn:schemas-microsoft-com:xml-msprop\">" +
                            "                    <xs:element name=\"Altiris\" msdata:IsDataSet=\"true\" msdata:UseCurrentLocale=\"true\">" +
                            "                        <xs:complexType>" +
                            "                            <xs:choice minOccurs=\"0\" maxOccurs=\"unbounded\">" +
                            "                            </xs:choice>" +
                            "                        </xs:complexType>" +
                            "                    </xs:element>" +
                            "                </xs:schema>" +
                            "                <diffgr:diffgram xmlns:msdata=\"urn:schemas-microsoft-com:xml-msdata\" xmlns:diffgr=\"urn:schemas-microsoft-com:xml-diffgram-v1\" />" +
                            "            </Schema>" +
                            "        </DataSourceView>" +
                            "    </ObjectDefinition>" +
                            "</Create>";

                    myITAHelper.ExecXmla(strXmla);
                }
            }
            catch(Exception e)
            {
                EventLog.ReportException("Exception building 'User Defined DSV", e);
                throw e;
            }
        }

        /// <summary>
        /// Reads the named data source view's full definition, adds an element for this table
        /// unless one with the same name is already there, and sends the whole edited definition
        /// back. If the table is already present, nothing is sent to the server.
        /// </summary>
        public void AlterDSV(string dsv)
        {
            try
            {
                string xml = myITAHelper.GetASObjectDefinition("DataSourceViewID", dsv);
                XmlDocument objXML = new XmlDocument();
                // With no resolver, parsing loads no external DTDs or entities.
                objXML.XmlResolver = null;
                objXML.LoadXml(xml);

                XmlNode newElem = null;
                XmlNode elemT = null;
                XmlAttribute elemA = null;
                // Only the xs prefix is needed: GetASObjectDefinition strips the engine's default
                // namespace, so the unprefixed DataSourceView and Schema steps match elements that
                // have no namespace.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(objXML.NameTable);
                nsmgr.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");

                // XPathLiteral lets a table name containing an apostrophe be compared without
                // breaking the expression.
                if (objXML.SelectSingleNode("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice/xs:element[@name=" + XPathLiteral(dataClass.TableName) + "]", nsmgr) == null)
                {
                    // The choice node of the data source view schema; the new table element is
                    // appended to it at the end.
                    newElem = objXML.SelectSingleNode("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice", nsmgr);
                    elemT = objXML.CreateElement("xs", "element", "http://www.w3.org/2001/XMLSchema");

                    elemA = objXML.CreateAttribute("name");
                    elemA.Value = dataClass.TableName;
                    elemT.Attributes.Append(elemA);

                    // The msprop attributes describe the table to Analysis Services.
                    // QueryDefinition holds NamedQuery, so the table reads the SQL view, and
                    // TableType View with IsLogical True present it as a query rather than a
                    // physical table.
                    elemA = objXML.CreateAttribute("msprop", "FriendlyName", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = dataClass.TableName;
                    elemT.Attributes.Append(elemA);

                    elemA = objXML.CreateAttribute("msprop", "QueryBuilder", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = "SpecificQueryBuilder";
                    elemT.Attributes.Append(elemA);

                    elemA = objXML.CreateAttribute("msprop", "DbTableName", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = dataClass.TableName;
                    elemT.Attributes.Append(elemA);

                    elemA = objXML.CreateAttribute("msprop", "QueryDefinition", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = NamedQuery;
                    elemT.Attributes.Append(elemA);

                    elemA = objXML.CreateAttribute("msprop", "TableType", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = "View";
                    elemT.Attributes.Append(elemA);

                    elemA = objXML.CreateAttribute("msprop", "IsLogical", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = "True";
                    elemT.Attributes.Append(elemA);

                    XmlNode elemSchemaComplexType = null;
                    XmlNode elemSchemaSequence = null;
                    XmlNode elemSchemaSequenceElement = null;
                    XmlNode elemSimpleType = null;
                    XmlNode elemRestriction = null;
                    XmlNode elemMaxLength = null;

                    elemSchemaComplexType = objXML.CreateElement("xs", "complexType", "http://www.w3.org/2001/XMLSchema");
                    elemSchemaSequence = objXML.CreateElement("xs", "sequence", "http://www.w3.org/2001/XMLSchema");
                    // The first column is always DimensionResourceGuid, mapped to _ResourceGuid
                    // and typed as a Guid carried in an xs:string.
                    elemSchemaSequenceElement = objXML.CreateElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
                    elemA = objXML.CreateAttribute("name");
                    elemA.Value = "DimensionResourceGuid";
                    elemSchemaSequenceElement.Attributes.Append(elemA);
                    elemA = objXML.CreateAttribute("msprop", "DbColumnName", "urn:schemas-microsoft-com:xml-msprop");
                    elemA.Value = "_ResourceGuid";
                    elemSchemaSequenceElement.Attributes.Append(elemA);
                    elemA = objXML.CreateAttribute("msdata", "DataType", "urn:schemas-microsoft-com:xml-msdata");
                    elemA.Value = @"System.Guid, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
                    elemSchemaSequenceElement.Attributes.Append(elemA);
                    elemA = objXML.CreateAttribute("type");
                    elemA.Value = @"xs:string";
                    elemSchemaSequenceElement.Attributes.Append(elemA);
                    elemSchemaSequence.AppendChild(elemSchemaSequenceElement);


                    // One schema element per column, in the same order as the NamedQuery column
                    // list.
                    foreach (DataRow drColumns in dataClass.Columns)
                    {
                        elemSchemaSequenceElement = objXML.CreateElement("xs", "element", "http://www.w3.org/2001/XMLSchema");
                        elemA = objXML.CreateAttribute("name");
                        // The element name is XML-encoded while DbColumnName keeps the raw name.
                        // Example: "Disk Size" becomes Disk_x0020_Size, and "Owner's" becomes
                        // Owner_x0027_s.
                        elemA.Value = drColumns["COLUMN_NAME"].ToString().Replace(" ", "_x0020_").Replace("'", "_x0027_");
                        elemSchemaSequenceElement.Attributes.Append(elemA);
                        elemA = objXML.CreateAttribute("msprop", "DbColumnName", "urn:schemas-microsoft-com:xml-msprop");
                        elemA.Value = drColumns["COLUMN_NAME"].ToString();
                        elemSchemaSequenceElement.Attributes.Append(elemA);
                        // minOccurs 0 lets the column be absent from a row, which is how a SQL
                        // null appears.
                        elemA = objXML.CreateAttribute("minOccurs");
                        elemA.Value = "0";
                        elemSchemaSequenceElement.Attributes.Append(elemA);

                        // DATA_TYPE is matched exactly. Only nvarchar gets a string restriction,
                        // with maxLength taken from CHARACTER_MAXIMUM_LENGTH. Any other value,
                        // such as varchar or bigint, gets an element with no type information.
                        switch (drColumns["DATA_TYPE"].ToString())
                        {
                            case "nvarchar":
                                elemSimpleType = objXML.CreateElement("xs", "simpleType", "http://www.w3.org/2001/XMLSchema");
                                elemRestriction = objXML.CreateElement("xs", "restriction", "http://www.w3.org/2001/XMLSchema");
                                elemA = objXML.CreateAttribute("base");
                                elemA.Value = @"xs:string";
                                elemRestriction.Attributes.Append(elemA);
                                elemMaxLength = objXML.CreateElement("xs", "maxLength", "http://www.w3.org/2001/XMLSchema");
                                elemA = objXML.CreateAttribute("value");
                                elemA.Value = drColumns["CHARACTER_MAXIMUM_LENGTH"].ToString();
                                elemMaxLength.Attributes.Append(elemA);

                                elemRestriction.AppendChild(elemMaxLength);
                                elemSimpleType.AppendChild(elemRestriction);
                                elemSchemaSequenceElement.AppendChild(elemSimpleType);

                                break;
                            case "datetime":
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:dateTime";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                            case "bit":
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:boolean";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                            case "money":
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:decimal";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                            case "float":
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:double";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                            case "int":
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:int";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                            case "uniqueidentifier":
                                elemA = objXML.CreateAttribute("msdata", "DataType", "urn:schemas-microsoft-com:xml-msdata");
                                elemA.Value = @"System.Guid, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                elemA = objXML.CreateAttribute("type");
                                elemA.Value = @"xs:string";
                                elemSchemaSequenceElement.Attributes.Append(elemA);
                                break;
                        }

                        elemSchemaSequence.AppendChild(elemSchemaSequenceElement);
                    }

                    // Nesting is element, then complexType, then sequence, then the column
                    // elements. Only the final append attaches the new element to the document.
                    elemSchemaComplexType.AppendChild(elemSchemaSequence);
                    elemT.AppendChild(elemSchemaComplexType);
                    newElem.AppendChild(elemT);

                    // ExpandFull sends the complete definition, replacing the server's copy of the
                    // data source view with the edited document.
                    string strXmla = "<Alter ObjectExpansion=\"ExpandFull\" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                                    "    <Object>" +
                                    "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                                    "        <DataSourceViewID>" + dsv + "</DataSourceViewID>" +
                                    "    </Object>" +
                                    "<ObjectDefinition>" + objXML.OuterXml + "</ObjectDefinition>" +
                                    "</Alter>";

                    myITAHelper.ExecXmla(strXmla);
                }
            }
            catch (Exception e)
            {
                // The message includes the data source view name. The exception is rethrown after
                // logging.
                EventLog.ReportException("Exception altering DSV named '" + dsv + "'", e);
                throw e;
            }
        }

        /// <summary>
        /// Builds one select per source that has the table: the local database when the
        /// IncludeLocalCMDB setting is on, and each linked server whose name matches the pattern.
        /// It unions them into a view, replacing any previous view. It throws if no source has the
        /// table.
        /// </summary>
        private void BuildSQLView()
        {
            Hashtable ht = new Hashtable();
            string strSql = String.Empty;

            // Reads IncludeLocalCMDB as a bit from the first /item node of the given item's State
            // XML.
            string sqlLocalCMDB = @"select xmlPolicy.CMDB.value('(./IncludeLocalCMDB)[1]', 'bit')
                                            from 
                                            (
	                                            select 
	                                            convert(xml,[State]) as [StateXml]
	                                            from vItem
	                                            where Guid = '051bbf59-285b-4917-856f-d05a7374a858'
                                            ) xmlSettings
                                            CROSS APPLY xmlSettings.[StateXml].nodes('/item') 
                                            AS xmlPolicy(CMDB)";

            bool UseLocalCMDB = Convert.ToBoolean(myITAHelper.ExecuteScalar(sqlLocalCMDB));

            DataTable dt = new DataTable();
            // Linked servers must be named ITANALYTICS_CMDB_, then the current database name in
            // upper case, then an underscore. "[_]" matches a literal underscore because a bare _
            // is a LIKE wildcard. Example: database Cmdb matches ITANALYTICS_CMDB_CMDB_EAST.
            string sqlServers = @"select 
                                            srv.name as [ServerName]
                                            from sys.servers srv WHERE srv.name LIKE 'ITANALYTICS_CMDB_' + UPPER(DB_NAME()) + '[_]%'";
            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                SqlDataAdapter da = (SqlDataAdapter)context.CreateDataAdapter(sqlServers);
                da.Fill(dt);
            }
            
            if (UseLocalCMDB)
            {
                // Apostrophes are doubled once because the name sits in a single T-SQL string
                // literal.
                strSql = String.Format("select 1 from sysobjects where name = '{0:s}'", dataClass.TableName.Replace("'", "''"));
                string objExists = myITAHelper.ExecuteScalar(strSql);
                if (objExists != String.Empty)
                {
                    // The key "local" distinguishes this entry from linked-server entries, which
                    // are keyed by server name. Hashtable.Add throws on a repeated key.
                    ht.Add("local", this.SelectQuery);
                }
            }

            foreach (DataRow dr in dt.Rows)
            {
                string linkedServer = dr[0].ToString();
                // The name sits in a literal inside the OPENQUERY string literal, so each
                // apostrophe is doubled twice. O'Brien is written O''''Brien, reaches the remote
                // server as 'O''Brien', and is compared as O'Brien.
                strSql = String.Format("select 1 from OPENQUERY({0:s}, 'select 1 from sysobjects where name = ''{1:s}''')", QuoteName(linkedServer), dataClass.TableName.Replace("'", "''''"));
                string objExists = myITAHelper.ExecuteScalar(strSql);
                if (objExists != String.Empty)
                {
                    // The remote text is SelectQuery with its quotes doubled for the OPENQUERY
                    // literal, and SelectColumnClause is applied locally on top. Example: "select
                    // _ResourceGuid,[Name] COLLATE DATABASE_DEFAULT as [Name] from
                    // OPENQUERY([Srv], 'select _ResourceGuid,[Name] from [MyTable]')".
                    ht.Add(linkedServer,String.Format("select {2:s} from OPENQUERY({0:s}, '{1:s}')", QuoteName(linkedServer), this.SelectQuery.Replace("'", "''"), this.SelectColumnClause));
                }
            }

            string sql = String.Empty;
            int i = 0;

            // Joins the selects with Union, placed before every part except the first. Plain UNION
            // drops rows that are identical across sources. Hashtable enumeration order is not
            // defined, so the order of the parts can vary.
            foreach (object obj in ht.Values)
            {
                if (i > 0)
                {
                    sql += "\n\nUnion";
                }

                sql = sql + "\n\n" + obj.ToString();

                i++;
            }

            // Checked after the loop, so an empty sql string never reaches Create View.
            if (ht.Count == 0)
            {
                throw new Exception("The table " + dataClass.TableName + " was found neither in the local CMDB nor on a linked CMDB server.");
            }

            // Must match the view name in NamedQuery, which is the name the data source view
            // queries.
            string viewName = QuoteName("vITAnalytics_CMDB_UD_" + dataClass.DimensionName.Replace(" ", ""));

            sql = String.Format(@"
Create View {0:s}
as

", viewName) + sql;

            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                // viewName is already bracketed, and its quotes are doubled for the N'' literal.
                // The drop runs as a separate command because CREATE VIEW must be the only
                // statement in its batch.
                SqlCommand cmd = (SqlCommand)context.CreateCommand(String.Format("if exists (select 1 from sysobjects where id = object_id(N'[dbo].{0:s}')) drop view {1:s}", viewName.Replace("'", "''"), viewName));
                cmd.ExecuteNonQuery();

                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops the view that BuildSQLView created for the given dimension name, using the same
        /// name derivation. It sends nothing if the view does not exist.
        /// </summary>
        private void DropSQLView(string dimension)
        {
            string viewName = QuoteName("vITAnalytics_CMDB_UD_" + dimension.Replace(" ", ""));

            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                SqlCommand cmd = (SqlCommand)context.CreateCommand(String.Format("if exists (select 1 from sysobjects where id = object_id(N'[dbo].{0:s}')) drop view {1:s}", viewName.Replace("'", "''"), viewName));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Brackets an identifier and doubles any closing bracket inside it. Example: a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        // the name as an XPath string literal: XPath has no escape for a quote inside one
        private static string XPathLiteral(string name)
        {
            // Example: O'Brien becomes concat('', 'O', "'", 'Brien'), which evaluates back to
            // O'Brien. The leading '' keeps concat at two or more arguments when the name has no
            // apostrophe.
            return "concat('', '" + name.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Removes the table element named namedQuery from the data source view and sends the
        /// edited definition. It deletes the data source view if no table remains, then drops the
        /// dimension's SQL view. namedQuery must equal the name AlterDSV gave the element, which is
        /// the table name. There is no catch here, so errors reach the caller unlogged.
        /// </summary>
        public void RemoveNamedQuery(string dsv, string dimension, string namedQuery)
        {
            //First get the xml definition of the DSV
            string xml = myITAHelper.GetASObjectDefinition("DataSourceViewID", dsv);
            XmlDocument objXML = new XmlDocument();
            objXML.XmlResolver = null;
            objXML.LoadXml(xml);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(objXML.NameTable);
            nsmgr.AddNamespace("xs","http://www.w3.org/2001/XMLSchema");

            // The element is found by its name attribute, and the choice node is looked up
            // separately so the child can be removed from its parent.
            XmlNode delNode = objXML.SelectSingleNode(String.Format("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice/xs:element[@name={0:s}]", XPathLiteral(namedQuery)), nsmgr);
            XmlNode parent = objXML.SelectSingleNode("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice", nsmgr);
            parent.RemoveChild(delNode);


            string strXmla = "<Alter ObjectExpansion=\"ExpandFull\" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                                "    <Object>" +
                                "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                                "        <DataSourceViewID>" + dsv + "</DataSourceViewID>" +
                                "    </Object>" +
                                "<ObjectDefinition>" + objXML.OuterXml + "</ObjectDefinition>" +
                                "</Alter>";

            myITAHelper.ExecXmla(strXmla);

            // The count is taken from the locally edited document. That document matches what was
            // just sent.
            if (objXML.SelectNodes("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice/xs:element", nsmgr).Count == 0)
            {
                DeleteUserDefinedDSV();
            }

            // The view is dropped last, after the data source view no longer refers to it.
            DropSQLView(dimension);
        }
    }
}
