/*
 * Creates, attaches, inspects and removes user-defined dimensions in an Analysis Services
 * database. It does this by building XMLA commands as strings and sending them through an
 * ITAnalyticsHelper instance. Dimension creates a database dimension and can delete one, dropping
 * its named query from the "User Defined" data source view afterwards. The dimension's hidden key
 * attribute binds to the DimensionResourceGuid column of the data class table, and it has one
 * attribute per row of dataClass.Columns. Cube reads a cube definition as XML, adds or strips the
 * matching cube dimension and measure-group entries, and pushes the whole definition back with an
 * Alter. The cube entries refer to the dimension that BuildUserDefinedDimension creates under the
 * same dataClass.DimensionName, and both methods skip their work when that object already exists.
 */
using System;
using System.Data.SqlClient;
using Altiris.Common;
using Altiris.NS;
using Altiris.NS.Logging;
using Altiris.NS.ContextManagement;
using Microsoft.AnalysisServices;
using System.Windows;
using System.Xml;
using System.Data;
using System.Windows.Media.Animation;
using System.Windows.Controls;


namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    /// <summary>
    /// Handles one database-level dimension. The dataClass rows must carry COLUMN_NAME and
    /// DATA_TYPE, and TableName and DimensionName must be set. dataClass is required by
    /// BuildUserDefinedDimension, so that method needs the constructor that takes a DataClass.
    /// </summary>
    public class Dimension
    {
        
        /// <summary>
        /// Stays null when the parameterless constructor is used. Only DeleteUserDefinedDimension
        /// works then, because it takes the dimension ID as an argument.
        /// </summary>
        DataClass dataClass = null;
        /// <summary>
        /// Each instance owns its helper. Its ASDatabase value is the DatabaseID written into every
        /// XMLA command built here.
        /// </summary>
        ITAnalyticsHelper myITAHelper = new ITAnalyticsHelper();

        public Dimension(DataClass dataClass)
        {
            this.dataClass = dataClass;
        }

        /// <summary>
        /// Leaves dataClass null, which is enough for DeleteUserDefinedDimension.
        /// </summary>
        public Dimension(){}

        /// <summary>
        /// Deletes the dimension with ID strDimension from the database. It then removes the
        /// matching named query only when a second lookup shows the dimension is really gone.
        /// </summary>
        public void DeleteUserDefinedDimension(string strDimension)
        {
            try
            {
                //- Check to determine the source table for the dimension
                XmlDocument mfsDimensionXmlDoc = new XmlDocument();
                // The key table has to be read before the Delete, because the definition cannot be
                // fetched afterwards. An empty definition, which is how a missing dimension is
                // detected below, would make LoadXml throw, so the dimension must exist when this
                // is called.
                string strMfsDimensionDefinition = myITAHelper.GetASObjectDefinition("DimensionID", strDimension);
                mfsDimensionXmlDoc.LoadXml(strMfsDimensionDefinition);
                // Takes the TableID of the first key column of the attribute whose Usage is Key. A
                // dimension without such an attribute makes SelectSingleNode return null, and
                // InnerText then throws a NullReferenceException.
                string strSourceTable = mfsDimensionXmlDoc.SelectSingleNode("/Dimension/Attributes/Attribute[Usage='Key']/KeyColumns/KeyColumn/Source/TableID").InnerText;

                // The Delete names the object only by DatabaseID and DimensionID. The data source
                // view entry is handled separately below.
                string strXmla = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                   "    <Object>" +
                   "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                   "        <DimensionID>" + strDimension + "</DimensionID>" +
                   "    </Object></Delete>";
                // Any server error raised here ends the method before the data source view is
                // touched.
                myITAHelper.ExecXmla(strXmla);

                // Re-reading confirms the deletion. Only an empty definition counts as "gone", so
                // a delete that silently failed leaves the named query in place.
                strMfsDimensionDefinition = myITAHelper.GetASObjectDefinition("DimensionID", strDimension);
                if (strMfsDimensionDefinition == String.Empty)
                {
                    // RemoveNamedQuery gets the data source view ID that BuildUserDefinedDimension
                    // binds to, the dimension name, and the table captured before the Delete.
                    DSV MfsDsv = new DSV(null);
                    MfsDsv.RemoveNamedQuery("User Defined", strDimension, strSourceTable);
                }
            }
            catch
            {
                // Rethrows with the original stack. Unlike the build and add paths, nothing is
                // logged here.
                throw;
            } 
        }

        /// <summary>
        /// Creates the dimension named dataClass.DimensionName only when GetASObjectDefinition
        /// returns an empty string for it. An existing dimension is left untouched, even if its
        /// columns no longer match dataClass.Columns.
        /// </summary>
        public void BuildUserDefinedDimension()
        {
            try
            {
                string strCheckDimension = myITAHelper.GetASObjectDefinition("DimensionID", dataClass.DimensionName);
                if (strCheckDimension == "")
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // These locals are reused for every element built below. Each one is
                    // re-created before use, so no node ends up with two parents.
                    XmlNode attNode = null, node = null, keynode = null, namenode = null, datatypenode = null, sourcenode = null, tableidnode = null, columnidnode = null;
                    XmlAttribute att = null;


                    //Create Attribute nodes
                    attNode = xmlDoc.CreateElement("Attribute");
                    // This first attribute is the hidden key. Its ID and Name are the dimension
                    // name plus " - DimensionResourceGuid", for example "Disk -
                    // DimensionResourceGuid". Cube.AddUserDefinedDimension repeats exactly that
                    // text as its granularity AttributeID, so the two must stay identical.
                    node = xmlDoc.CreateElement("ID");
                    node.InnerText = dataClass.DimensionName + " - DimensionResourceGuid";
                    attNode.AppendChild(node);
                    node = xmlDoc.CreateElement("Name");
                    node.InnerText = dataClass.DimensionName + " - DimensionResourceGuid";
                    attNode.AppendChild(node);
                    node = xmlDoc.CreateElement("Usage");
                    node.InnerText = "Key";
                    attNode.AppendChild(node);
                    node = xmlDoc.CreateElement("AttributeHierarchyVisible");
                    node.InnerText = "false";
                    attNode.AppendChild(node);
                    datatypenode = xmlDoc.CreateElement("DataType");
                    datatypenode.InnerText = "WChar";
                    sourcenode = xmlDoc.CreateElement("Source");
                    // The attribute is created in the XML Schema instance namespace with prefix
                    // xsi. This matches the xmlns:xsi declared on the Dimension element of the
                    // Create command, so the binding type survives when OuterXml is spliced in.
                    att = xmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                    att.Value = "ColumnBinding";
                    sourcenode.Attributes.Append(att);
                    tableidnode = xmlDoc.CreateElement("TableID");
                    tableidnode.InnerText = dataClass.TableName;
                    sourcenode.AppendChild(tableidnode);
                    columnidnode = xmlDoc.CreateElement("ColumnID");
                    columnidnode.InnerText = "DimensionResourceGuid";
                    sourcenode.AppendChild(columnidnode);
                    keynode = xmlDoc.CreateElement("KeyColumn");
                    keynode.AppendChild(datatypenode);
                    keynode.AppendChild(sourcenode);
                    node = xmlDoc.CreateElement("KeyColumns");
                    node.AppendChild(keynode);
                    attNode.AppendChild(node);
                    // NameColumn needs its own DataType and Source nodes. XmlNode.AppendChild
                    // moves a node that already has a parent, so reusing the earlier ones would
                    // strip them out of KeyColumn.
                    datatypenode = xmlDoc.CreateElement("DataType");
                    datatypenode.InnerText = "WChar";
                    sourcenode = xmlDoc.CreateElement("Source");
                    att = xmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                    att.Value = "ColumnBinding";
                    sourcenode.Attributes.Append(att);
                    tableidnode = xmlDoc.CreateElement("TableID");
                    tableidnode.InnerText = dataClass.TableName;
                    sourcenode.AppendChild(tableidnode);
                    columnidnode = xmlDoc.CreateElement("ColumnID");
                    columnidnode.InnerText = "DimensionResourceGuid";
                    sourcenode.AppendChild(columnidnode);
                    namenode = xmlDoc.CreateElement("NameColumn");
                    namenode.AppendChild(datatypenode);
                    namenode.AppendChild(sourcenode);
                    attNode.AppendChild(namenode);
                    //<AttributeRelationships
                    XmlNode attRelationships = null, attRelationshipNode = null, attRelationshipAttID = null, attRelationshipName = null;
                    // Adds one AttributeRelationship per column, linking the key attribute to each
                    // column attribute. Each AttributeID must equal an ID built in the second
                    // loop, which uses the same DimensionName + " - " + column form with
                    // apostrophes removed. For example, dimension "Disk" and column "Free Space"
                    // give "Disk - Free Space".
                    attRelationships = xmlDoc.CreateElement("AttributeRelationships");
                    foreach (DataRow nrow in dataClass.Columns)
                    {
                        attRelationshipNode = xmlDoc.CreateElement("AttributeRelationship");
                        attRelationshipAttID = xmlDoc.CreateElement("AttributeID");
                        attRelationshipAttID.InnerText = dataClass.DimensionName + " - " + nrow["COLUMN_NAME"].ToString().Replace("'", "");
                        attRelationshipName = xmlDoc.CreateElement("Name");
                        attRelationshipName.InnerText = dataClass.DimensionName + " - " + nrow["COLUMN_NAME"].ToString().Replace("'", "");
                        attRelationshipNode.AppendChild(attRelationshipAttID);
                        attRelationshipNode.AppendChild(attRelationshipName);
                        attRelationships.AppendChild(attRelationshipNode);
                    }
                    // The relationships go inside the key attribute, after its KeyColumns and
                    // NameColumn.
                    attNode.AppendChild(attRelationships);

                    //create xml doc seed...
                    //<Attributes>
                    //  <Attribute>...
                    XmlNode attributes = null;
                    // The key attribute is placed first in Attributes, and the per-column
                    // attributes follow in dataClass.Columns order.
                    attributes = xmlDoc.CreateElement("Attributes");
                    attributes.AppendChild(attNode);

                    
                    //Now populate attributes node with the Attribute nodes
                    foreach (DataRow drow in dataClass.Columns)
                    {
                        //Create Attribute nodes
                        attNode = xmlDoc.CreateElement("Attribute");
                        node = xmlDoc.CreateElement("ID");
                        // Apostrophes are dropped from the ID and Name. Dimension "Users" with
                        // column "User's Name" gives "Users - Users Name". Two columns that differ
                        // only by apostrophes would therefore produce the same ID.
                        node.InnerText = dataClass.DimensionName + " - " + drow["COLUMN_NAME"].ToString().Replace("'", "");
                        attNode.AppendChild(node);
                        node = xmlDoc.CreateElement("Name");
                        node.InnerText = dataClass.DimensionName + " - " + drow["COLUMN_NAME"].ToString().Replace("'", "");
                        attNode.AppendChild(node);
                        
                        datatypenode = xmlDoc.CreateElement("DataType");
                        // Maps the SQL type name to the key column's Analysis Services DataType.
                        // bigint and uniqueidentifier become WChar, and the three integer types
                        // become Integer. Any type not listed, such as decimal or char, leaves the
                        // DataType element empty.
                        switch (drow["DATA_TYPE"].ToString())
                        {
                            case "nvarchar":
                            datatypenode.InnerText = "WChar";
                            break;
                            case "varchar":
                            datatypenode.InnerText = "WChar";
                            break;
                            case "bigint":
                            datatypenode.InnerText = "WChar";
                            break;
                            case "datetime":
                            datatypenode.InnerText = "Date";
                            break;
                            case "bit":
                            datatypenode.InnerText = "Boolean";
                            break;
                            case "money":
                            datatypenode.InnerText = "Double";
                            break;
                            case "float":
                            datatypenode.InnerText = "Double";
                            break;
                            case "int":
                            datatypenode.InnerText = "Integer";
                            break;
                            case "tinyint":
                            datatypenode.InnerText = "Integer";
                            break;
                            case "smallint":
                            datatypenode.InnerText = "Integer";
                            break;
                            case "uniqueidentifier":
                            datatypenode.InnerText = "WChar";
                            break;
                        }
                        sourcenode = xmlDoc.CreateElement("Source");
                        att = xmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                        att.Value = "ColumnBinding";
                        sourcenode.Attributes.Append(att);
                        tableidnode = xmlDoc.CreateElement("TableID");
                        tableidnode.InnerText = dataClass.TableName;
                        sourcenode.AppendChild(tableidnode);
                        columnidnode = xmlDoc.CreateElement("ColumnID");
                        // Column IDs encode a space as _x0020_ and an apostrophe as _x0027_, so
                        // "User's Name" becomes "User_x0027_s_x0020_Name". The attribute ID above
                        // drops the apostrophe instead, so the column ID and attribute ID for the
                        // same column differ.
                        columnidnode.InnerText = drow["COLUMN_NAME"].ToString().Replace(" ","_x0020_").Replace("'", "_x0027_");
                        sourcenode.AppendChild(columnidnode);
                        keynode = xmlDoc.CreateElement("KeyColumn");
                        keynode.AppendChild(datatypenode);
                        keynode.AppendChild(sourcenode);
                        node = xmlDoc.CreateElement("KeyColumns");
                        node.AppendChild(keynode);
                        attNode.AppendChild(node);
                        // The name column is always WChar, whatever the SQL type, and gets fresh
                        // DataType and Source nodes for the same reason as the key attribute.
                        datatypenode = xmlDoc.CreateElement("DataType");
                        datatypenode.InnerText = "WChar";
                        sourcenode = xmlDoc.CreateElement("Source");
                        att = xmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                        att.Value = "ColumnBinding";
                        sourcenode.Attributes.Append(att);
                        tableidnode = xmlDoc.CreateElement("TableID");
                        tableidnode.InnerText = dataClass.TableName;
                        sourcenode.AppendChild(tableidnode);
                        columnidnode = xmlDoc.CreateElement("ColumnID");
                        columnidnode.InnerText = drow["COLUMN_NAME"].ToString().Replace(" ", "_x0020_").Replace("'", "_x0027_");
                        sourcenode.AppendChild(columnidnode);
                        namenode = xmlDoc.CreateElement("NameColumn");
                        namenode.AppendChild(datatypenode);
                        namenode.AppendChild(sourcenode);
                        attNode.AppendChild(namenode);
                        // Each column attribute carries only KeyColumns and NameColumn. The key
                        // attribute's relationships are what tie them together.
                        attributes.AppendChild(attNode);
                    }
                    
                    
                   
                    //Build the whole thing
                    string strXmla = "<Create xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                       "    <ParentObject>" +
                       "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                       "    </ParentObject>" +
                       "    <ObjectDefinition>" +
                       "        <Dimension xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:ddl2=\"http://schemas.microsoft.com/analysisservices/2003/engine/2\" xmlns:ddl2_2=\"http://schemas.microsoft.com/analysisservices/2003/engine/2/2\">" +
                       "            <ID>" + dataClass.DimensionName + "</ID>" +
                       "            <Name>" + dataClass.DimensionName + "</Name>" +
                       "            <Source xsi:type=\"DataSourceViewBinding\">" +
                       "                <DataSourceViewID>User Defined</DataSourceViewID>" +
                       "            </Source>" +
                       "            <UnknownMember>Visible</UnknownMember>" +
                       "            <ErrorConfiguration>" +
                       "                <KeyErrorLimitAction>StopLogging</KeyErrorLimitAction>" +
                       "                <KeyNotFound>IgnoreError</KeyNotFound>" +
                       "                <NullKeyNotAllowed>IgnoreError</NullKeyNotAllowed>" +
                       "            </ErrorConfiguration>" +
                       "            <Language>1033</Language>" +
                       "            <Collation>Latin1_General_CI_AS</Collation>" +
                       "            <UnknownMemberName>Unassigned</UnknownMemberName>" +
                       //   <Attributes>...
                       attributes.OuterXml + 
                       "            <ProactiveCaching>" +
                       "                <SilenceInterval>-PT1S</SilenceInterval>" +
                       "                <Latency>-PT1S</Latency>" +
                       "                <SilenceOverrideInterval>-PT1S</SilenceOverrideInterval>" +
                       "                <ForceRebuildInterval>-PT1S</ForceRebuildInterval>" +
                       "                <Source xsi:type=\"ProactiveCachingInheritedBinding\" />" +
                       "            </ProactiveCaching>" +
                       "        </Dimension>" +
                       "    </ObjectDefinition>" +
                       "</Create>";

                    // Sends a single Create under the database given as ParentObject.
                    // DimensionName is used as both ID and Name, and the Source binds to the "User
                    // Defined" data source view, the same view DeleteUserDefinedDimension cleans
                    // up. The attributes XML sits between UnknownMemberName and ProactiveCaching.
                    myITAHelper.ExecXmla(strXmla);
                }
                    
            }
            catch (Exception e)
            {
                // Logs the dimension name with the exception before rethrowing, so the caller
                // still receives the failure.
                EventLog.ReportException("Exception building user defined dimension named '" + dataClass.DimensionName + "''", e);
                throw e;
            }
        }
    }

    /// <summary>
    /// Works on one cube identified by Name. dataClass must be set for AddUserDefinedDimension and
    /// HasDataClass. AvailableDataClasses overwrites it while it scans.
    /// </summary>
    public class Cube
    {
        /// <summary>
        /// Shared state: AvailableDataClasses reassigns it for each row it checks, and other
        /// methods read whatever value it last held.
        /// </summary>
        DataClass dataClass = null;
        public string Name = string.Empty;
        ITAnalyticsHelper myITAHelper = null;
        /// <summary>
        /// Written only by the DSVName getter. The getter always recomputes the value rather than
        /// returning this field.
        /// </summary>
        string m_DSVName = null;

        /// <summary>
        /// Reloads the dependency map on every access. Returns the DependentDsvID attribute of the
        /// cube's Dependency element, and throws when the map has no such entry for Name.
        /// </summary>
        public string DSVName
        {
            get
            {
                XmlDocument dependencyMapXmlDoc = new XmlDocument();
                dependencyMapXmlDoc.LoadXml(myITAHelper.GetMap());
                // The XPath selects the attribute node itself, so Value is the data source view ID
                // text.
                XmlNode cubedsv = dependencyMapXmlDoc.SelectSingleNode(String.Format("/DependencyMap/Cubes/Cube[@ID='{0:s}']/Dependency/@DependentDsvID", this.Name));
                if (cubedsv == null)
                {
                    throw new Exception("Cube DSV node not found for cube " + this.Name);
                }
                this.m_DSVName = cubedsv.Value;
                return this.m_DSVName;
            }
        }

        /// <summary>
        /// Use this constructor before calling AddUserDefinedDimension or HasDataClass, since both
        /// read dataClass.
        /// </summary>
        public Cube(string name, DataClass dataClass)
        {
            this.dataClass = dataClass;
            this.Name = name;
            myITAHelper = new ITAnalyticsHelper();
        }

        /// <summary>
        /// Leaves dataClass null. DSVName, DeleteUserDefinedDimension, HasCustomDimensions,
        /// CustomDimensions and AvailableDataClasses do not depend on it beforehand.
        /// </summary>
        public Cube(string name)
        {
            myITAHelper = new ITAnalyticsHelper();
            this.Name = name;
        }

        /// <summary>
        /// Adds the dimension to the cube's Dimensions. It also adds a RegularMeasureGroupDimension
        /// to every measure group that has a granularity attribute on the Computer or Asset cube
        /// dimension, then Alters the whole cube. It does nothing if the cube already contains a
        /// Dimension with this ID.
        /// </summary>
        public void AddUserDefinedDimension()
        {
            // One GUID identifies the configuration event logged after a successful Alter.
            Guid logguid = Guid.NewGuid();
            try
            {
                //get the cube xml
                string strCubeDefinition = myITAHelper.GetASObjectDefinition("CubeID", this.Name);
                
                //build XmlDocument
                XmlDocument mfsCubeXmlDoc = new XmlDocument();
                // The whole cube definition is edited in memory. The edited copy is sent back in
                // full at the end.
                mfsCubeXmlDoc.LoadXml(strCubeDefinition);

                // figure out if cube uses computer or asset based incorporation into graph (for use in determining granularity).
                // we can't merely check for granularity attribute nodes as they do not actually exist when you build a cube based
                // on this util.

                string possibleGrain = string.Empty;

                // Computer is checked before Asset, so a cube that has both uses Computer. If it
                // has neither, possibleGrain stays empty, no measure group matches the granularity
                // XPath below, and only the cube-level dimension is added.
                if (mfsCubeXmlDoc.SelectNodes("Cube/Dimensions/Dimension[ID='Computer']").Count > 0)
                {
                    possibleGrain = "Computer";
                }
                else if (mfsCubeXmlDoc.SelectNodes("Cube/Dimensions/Dimension[ID='Asset']").Count > 0)
                {
                    possibleGrain = "Asset";
                }

                //add the node at Cube/Dimensions/Dimension <-- each one of these is a customizable element we'll need to add
                //Check to see if the cube already has the dim added.
                if (mfsCubeXmlDoc.SelectSingleNode("/Cube/Dimensions/Dimension[ID='" + dataClass.DimensionName + "']") == null)
                {
                    //Build the new dimensionnode

                    //first build a few nodes we'll need
                    XmlNode dimensionNode = null, iDNode = null, nameNode = null, dimensionidNode = null;
                    // These locals are shared across the measure-group loop. Every node is
                    // re-created in each pass before it is appended.
                    XmlNode attsNode = null, attNode = null, attIDNode = null;
                    XmlNode measuregroup = null, mdimensions = null, mDimNode = null, matts = null;
                    XmlNode mmatt = null, mmattID = null, mmtype = null, mmtableidnode = null;
                    XmlNode mmkeynode = null, mmcolumnidstingnode = null, mmksourcenode = null, mmydatatypenode = null, mmydatasizenode = null, mmkeycolumnsnode = null;
                    XmlAttribute att = null;

                    // The cube dimension's ID, Name and DimensionID are all the dimension name.
                    // DimensionID must match the ID that Dimension.BuildUserDefinedDimension
                    // created.
                    dimensionNode = mfsCubeXmlDoc.CreateElement("Dimension");
                    iDNode = mfsCubeXmlDoc.CreateElement("ID");
                    iDNode.InnerText = dataClass.DimensionName;
                    dimensionNode.AppendChild(iDNode);
                    nameNode = mfsCubeXmlDoc.CreateElement("Name");
                    nameNode.InnerText = dataClass.DimensionName;
                    dimensionNode.AppendChild(nameNode);
                    dimensionidNode = mfsCubeXmlDoc.CreateElement("DimensionID");
                    dimensionidNode.InnerText = dataClass.DimensionName;
                    dimensionNode.AppendChild(dimensionidNode);
                    attsNode = null;
                    attNode = null;
                    attIDNode = null;
                    attsNode = mfsCubeXmlDoc.CreateElement("Attributes");
                    attNode = mfsCubeXmlDoc.CreateElement("Attribute");
                    attIDNode = mfsCubeXmlDoc.CreateElement("AttributeID");
                    // Lists the key attribute first, then each column attribute. The AttributeIDs
                    // must match the dimension's attribute IDs exactly, including the removal of
                    // apostrophes.
                    attIDNode.InnerText = dataClass.DimensionName + " - DimensionResourceGuid";
                    attNode.AppendChild(attIDNode);
                    attsNode.AppendChild(attNode);
                    foreach (DataRow nrow in dataClass.Columns)
                    {
                        attNode = mfsCubeXmlDoc.CreateElement("Attribute");
                        attIDNode = mfsCubeXmlDoc.CreateElement("AttributeID");
                        attIDNode.InnerText = dataClass.DimensionName + " - " + nrow["COLUMN_NAME"].ToString().Replace("'", "");
                        attNode.AppendChild(attIDNode);
                        attsNode.AppendChild(attNode);
                    }
                    dimensionNode.AppendChild(attsNode);
                    // Appended as the last cube dimension. This relies on /Cube/Dimensions
                    // existing in the fetched definition.
                    mfsCubeXmlDoc.SelectSingleNode("/Cube/Dimensions").AppendChild(dimensionNode);
                    
                    // Only measure groups directly under /Cube/MeasureGroups are visited.
                    measuregroup = mfsCubeXmlDoc.SelectSingleNode("/Cube/MeasureGroups");
                    foreach (XmlNode node in measuregroup.SelectNodes("MeasureGroup"))
                    {
                        // determine source table for measure group 
                        string strSourceTable = node.SelectSingleNode("./Measures/Measure/Source/Source/TableID").InnerText;
                        
                        // Measure groups without a granularity attribute on the grain dimension
                        // are skipped. Those groups do not get the new dimension.
                        if(node.SelectNodes("./Dimensions/Dimension[CubeDimensionID = '" + possibleGrain + "']/Attributes/Attribute[Type = 'Granularity']").Count == 0)
                        {
                            // we don't have a granularity node to pull from...
                            continue;
                        }
                        
                        // Reads the fact column that the Computer or Asset granularity binds to.
                        // The new dimension's granularity attribute binds to the same column in
                        // the same table. For example, if that granularity uses column
                        // ResourceGuid of table FactX, the new key also binds to
                        // FactX.ResourceGuid.
                        string strGranularityColumnID = node.SelectSingleNode("./Dimensions/Dimension[CubeDimensionID = '" + possibleGrain + "']/Attributes/Attribute[Type = 'Granularity']/KeyColumns/KeyColumn/Source/ColumnID").InnerText;
                        
                        mdimensions = node.SelectSingleNode("Dimensions");
                        mDimNode = null;
                        mmatt = null;
                        matts = null;
                        
                        
                        mmattID = null;
                        mmtype = null;
                        mmtableidnode = null;
                        mmkeynode = null;
                        mmcolumnidstingnode = null;
                        mmksourcenode = null;
                        mmydatatypenode = null;
                        mmydatasizenode = null;
                        mmkeycolumnsnode = null;

                        //create the node
                        dimensionidNode = mfsCubeXmlDoc.CreateElement("Dimension");
                        att = mfsCubeXmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                        att.Value = "RegularMeasureGroupDimension";
                        dimensionidNode.Attributes.Append(att);
                        mDimNode = mfsCubeXmlDoc.CreateElement("CubeDimensionID");
                        mDimNode.InnerText = dataClass.DimensionName;
                        dimensionidNode.AppendChild(mDimNode);

                        matts = mfsCubeXmlDoc.CreateElement("Attributes");
                        dimensionidNode.AppendChild(matts);
                        // The first measure-group attribute is the dimension's key, typed
                        // Granularity. It is bound through ColumnBinding to the fact table and
                        // column found above, with DataType WChar.
                        mmatt = mfsCubeXmlDoc.CreateElement("Attribute");
                        mmattID = mfsCubeXmlDoc.CreateElement("AttributeID");
                        mmattID.InnerText = dataClass.DimensionName + " - DimensionResourceGuid";
                        mmatt.AppendChild(mmattID);

                        mmydatatypenode = mfsCubeXmlDoc.CreateElement("DataType");
                        mmydatatypenode.InnerText = "WChar";
                        mmksourcenode = mfsCubeXmlDoc.CreateElement("Source");
                        att = mfsCubeXmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                        att.Value = "ColumnBinding";
                        mmksourcenode.Attributes.Append(att);
                        mmtableidnode = mfsCubeXmlDoc.CreateElement("TableID");
                        mmtableidnode.InnerText = strSourceTable;
                        mmksourcenode.AppendChild(mmtableidnode);
                        mmcolumnidstingnode = mfsCubeXmlDoc.CreateElement("ColumnID");
                        mmcolumnidstingnode.InnerText = strGranularityColumnID;
                        mmksourcenode.AppendChild(mmcolumnidstingnode);  

                        mmkeynode = mfsCubeXmlDoc.CreateElement("KeyColumn");            
                        mmkeynode.AppendChild(mmydatatypenode);
                        mmkeynode.AppendChild(mmksourcenode);
                        mmkeycolumnsnode = mfsCubeXmlDoc.CreateElement("KeyColumns");
                        mmkeycolumnsnode.AppendChild(mmkeynode);

                        mmatt.AppendChild(mmkeycolumnsnode);

                        mmtype = mfsCubeXmlDoc.CreateElement("Type");
                        mmtype.InnerText = "Granularity";
                        mmatt.AppendChild(mmtype);

                        matts.AppendChild(mmatt);

                        // Every column attribute gets an InheritedBinding source. Its DataType
                        // comes from the same type mapping the dimension build uses, and unlisted
                        // types again leave DataType empty.
                        foreach (DataRow nrow in dataClass.Columns)
                        {
                            mmatt = mfsCubeXmlDoc.CreateElement("Attribute");
                            mmattID = mfsCubeXmlDoc.CreateElement("AttributeID");
                            mmattID.InnerText = dataClass.DimensionName + " - " + nrow["COLUMN_NAME"].ToString().Replace("'", "");
                            mmatt.AppendChild(mmattID);


                            //set up type = InheritedBinding for source
                            mmksourcenode = mfsCubeXmlDoc.CreateElement("Source");
                            att = mfsCubeXmlDoc.CreateAttribute("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance");
                            att.Value = "InheritedBinding";
                            mmksourcenode.Attributes.Append(att);
                            
                            //now add the source
                            mmkeynode = mfsCubeXmlDoc.CreateElement("KeyColumn");
                            mmydatatypenode = mfsCubeXmlDoc.CreateElement("DataType");
                            switch (nrow["DATA_TYPE"].ToString())
                            {
                                case "nvarchar":
                                    mmydatatypenode.InnerText = "WChar";
                                    // For nvarchar, varchar and bigint, a DataSize element is
                                    // added from CHARACTER_MAXIMUM_LENGTH when that value's text
                                    // is not empty. A DBNull length converts to an empty string,
                                    // so it adds no DataSize.
                                    if (nrow["CHARACTER_MAXIMUM_LENGTH"].ToString() != string.Empty)
                                    {
                                        mmydatasizenode = mfsCubeXmlDoc.CreateElement("DataSize");
                                        // DataSize is appended to KeyColumn before DataType, so
                                        // those elements appear in the order DataSize, DataType,
                                        // Source.
                                        mmydatasizenode.InnerText = Escaping.Escape(nrow["CHARACTER_MAXIMUM_LENGTH"].ToString(), EscapeFor.HtmlAttribute);
                                        mmkeynode.AppendChild(mmydatasizenode);
                                    }
                                    break;
                                case "varchar":
                                    mmydatatypenode.InnerText = "WChar";
                                    if (nrow["CHARACTER_MAXIMUM_LENGTH"].ToString() != string.Empty)
                                    {
                                        mmydatasizenode = mfsCubeXmlDoc.CreateElement("DataSize");
                                        mmydatasizenode.InnerText = Escaping.Escape(nrow["CHARACTER_MAXIMUM_LENGTH"].ToString(), EscapeFor.HtmlAttribute);
                                        mmkeynode.AppendChild(mmydatasizenode);
                                    }
                                    break;
                                case "bigint":
                                    mmydatatypenode.InnerText = "WChar";
                                    if (nrow["CHARACTER_MAXIMUM_LENGTH"].ToString() != string.Empty)
                                    {
                                        mmydatasizenode = mfsCubeXmlDoc.CreateElement("DataSize");
                                        mmydatasizenode.InnerText = Escaping.Escape(nrow["CHARACTER_MAXIMUM_LENGTH"].ToString(), EscapeFor.HtmlAttribute);
                                        mmkeynode.AppendChild(mmydatasizenode);
                                    }
                                    break;
                                case "datetime":
                                    mmydatatypenode.InnerText = "Date";
                                    break;
                                case "bit":
                                    mmydatatypenode.InnerText = "Boolean";
                                    break;
                                case "money":
                                    mmydatatypenode.InnerText = "Double";
                                    break;
                                case "float":
                                    mmydatatypenode.InnerText = "Double";
                                    break;
                                case "int":
                                    mmydatatypenode.InnerText = "Integer";
                                    break;
                                case "tinyint":
                                    mmydatatypenode.InnerText = "Integer";
                                    break;
                                case "smallint":
                                    mmydatatypenode.InnerText = "Integer";
                                    break;
                                case "uniqueidentifier":
                                    mmydatatypenode.InnerText = "WChar";
                                    break;
                            }
                            
                            // DataType is appended after any DataSize, followed by the inherited
                            // Source.
                            mmkeynode.AppendChild(mmydatatypenode);
                            mmkeynode.AppendChild(mmksourcenode);
                            
                            
                            //append key column to key columns
                            mmkeycolumnsnode = mfsCubeXmlDoc.CreateElement("KeyColumns");
                            mmkeycolumnsnode.AppendChild(mmkeynode);
                            
                            //finish off the attribute
                            mmatt.AppendChild(mmkeycolumnsnode);

                            // Attributes follow the granularity attribute in dataClass.Columns
                            // order.
                            matts.AppendChild(mmatt);
                        }

                        
                        //append dimensionnode to measuregroup
                        mdimensions.AppendChild(dimensionidNode);

                    }
                                          
                    //Now create the xmla...
                    string strXmla = "<Alter ObjectExpansion=\"ExpandFull\" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                                "    <Object>" +
                                "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                                "        <CubeID>" + this.Name + "</CubeID>" +
                                "    </Object><ObjectDefinition>" + 
                                   mfsCubeXmlDoc.OuterXml + 
                                 "</ObjectDefinition></Alter>";
                    
                    // Alter with ExpandFull sends the cube definition read at the start, plus the
                    // additions, as the cube's new definition.
                    myITAHelper.ExecXmla(strXmla);

                    // Logged only when the dimension was actually added. Nothing is logged when
                    // the cube already had it.
                    myITAHelper.LogConfigEvent(logguid, "User Defined Dimension", this.Name, "User defined dimension named '" + dataClass.DimensionName + "' successfully added to the cube named '" + this.Name + "'.");
                }//end if dim does not exist
            }
            catch (Exception e)
            {
                // Logs both the dimension and cube names, then rethrows so the failure still
                // reaches the caller.
                EventLog.ReportException("Exception adding custom dimension named '" + dataClass.DimensionName + "' to cube named '" + this.Name + "'", e);
                throw e;
            }
        }

        /// <summary>
        /// Removes the cube dimension whose ID is strDimension, and each measure-group Dimension
        /// whose CubeDimensionID matches it. It Alters the cube only if something was removed. The
        /// database dimension itself is left for Dimension.DeleteUserDefinedDimension.
        /// </summary>
        public void DeleteUserDefinedDimension(string strDimension)
        {
            // Stays false when the dimension appears nowhere in the cube. In that case no Alter is
            // sent and nothing is logged.
            bool bdimchanged = false;
            Guid logguid = Guid.NewGuid();
            try
            {
                string strCubeDefinition = myITAHelper.GetASObjectDefinition("CubeID", this.Name);
                XmlDocument mfsCubeXmlDoc = new XmlDocument();
                mfsCubeXmlDoc.LoadXml(strCubeDefinition);
                
                  //look for dimension in cube dimensions
                XmlNode dim = mfsCubeXmlDoc.SelectSingleNode(String.Format("Cube/Dimensions/Dimension[ID='{0:s}']",strDimension));
                if (dim != null)
                {//remove it if it is there
                    mfsCubeXmlDoc.SelectSingleNode("Cube/Dimensions").RemoveChild(dim);
                    bdimchanged = true;
                }
                             
                XmlNode mgdim; //check all mgs for it and remove it if needed
                // The predicate already limits the loop to measure groups that contain the
                // dimension, so the null check below guards only the lookup. Only the first
                // matching Dimension in each group is removed.
                foreach (XmlNode measuregroup in mfsCubeXmlDoc.SelectNodes(String.Format("//MeasureGroups/MeasureGroup[Dimensions/Dimension/CubeDimensionID='{0:s}']",strDimension)))
                {
                    mgdim = measuregroup.SelectSingleNode(String.Format("Dimensions/Dimension[CubeDimensionID='{0:s}']", strDimension));
                    if (mgdim != null)
                    {
                        measuregroup.SelectSingleNode("Dimensions").RemoveChild(mgdim);
                        bdimchanged = true;
                    }
                }
                

                //if changed, push it back to cube
                if (bdimchanged == true)
                {
                    //Create the xmla...
                    string strXmla = "<Alter ObjectExpansion=\"ExpandFull\" xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\">" +
                                "    <Object>" +
                                "        <DatabaseID>" + myITAHelper.ASDatabase + "</DatabaseID>" +
                                "        <CubeID>" + this.Name + "</CubeID>" +
                                "    </Object><ObjectDefinition>" + 
                                   mfsCubeXmlDoc.OuterXml + 
                                 "</ObjectDefinition></Alter>";
                    // Same full-definition Alter as AddUserDefinedDimension, sent with the entries
                    // removed.
                    myITAHelper.ExecXmla(strXmla);

                    // Uses the same event category and GUID pattern as the add path, so additions
                    // and removals appear together.
                    myITAHelper.LogConfigEvent(logguid, "User Defined Dimension", this.Name, "User defined dimension named '" + strDimension + "' successfully removed from the cube named '" + this.Name + "'.");
                }
            }
            catch (Exception e)
            {
                // Rethrows without logging.
                throw e;
            }
        }

        /// <summary>
        /// Returns true as soon as any cube dimension's key attribute is bound to
        /// dataClass.TableName. For example, if the data class table is "TblA" and one dimension's
        /// key column binds to "TblA", the method returns true at that dimension.
        /// </summary>
        public bool HasDataClass()
        {
            //Check to see if cube has this dataclass added
            XmlDocument mfsCubeXmlDoc = new XmlDocument();
            // A single XmlDocument is reused. Each LoadXml replaces its contents with the next
            // dimension's definition.
            XmlDocument mfsDimensionXmlDoc = new XmlDocument();
            string strMfsCubeDefinition = myITAHelper.GetASObjectDefinition("CubeID", this.Name);
            mfsCubeXmlDoc.LoadXml(strMfsCubeDefinition);
            foreach (XmlNode node in mfsCubeXmlDoc.SelectNodes("Cube/Dimensions/Dimension"))
            {
                // Follows the cube dimension's DimensionID, which names the database dimension,
                // rather than its cube-level ID. A missing DimensionID element throws.
                string strMfsDimensionDefinition = myITAHelper.GetASObjectDefinition("DimensionID", node.SelectSingleNode("DimensionID").InnerText);
                mfsDimensionXmlDoc.LoadXml(strMfsDimensionDefinition);
                // This is the same key-table XPath Dimension.DeleteUserDefinedDimension uses. A
                // dimension without a Usage='Key' attribute throws here.
                string strSourceTable = mfsDimensionXmlDoc.SelectSingleNode("/Dimension/Attributes/Attribute[Usage='Key']/KeyColumns/KeyColumn/Source/TableID").InnerText;
                if (this.dataClass.TableName == strSourceTable)
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasCustomDimensions()
        {
            string strMfsCubeDefinition = myITAHelper.GetASObjectDefinition("CubeID", this.Name);
            XmlDocument mfsCubeXmlDoc = new XmlDocument();
            mfsCubeXmlDoc.LoadXml(strMfsCubeDefinition);
           
            XmlDocument cubemapXmlDoc = new XmlDocument();
            cubemapXmlDoc.LoadXml(myITAHelper.GetCubesMap());
            XmlNode cubenode = cubemapXmlDoc.SelectSingleNode(string.Format("/ASDB/Cubes/Cube[@ID='{0:s}']", this.Name));

            // go through each dimension in the cube and find those that are not in the cube map xml.
            // so basically, take the inverse of the set of cube map dimensions where
            // all cube dims are in cube map dims, so cube map dims subtract cube dims exclude
            // any dims that are not in cube dims.
            XmlNode dimnode;
            // Enumerating the Dimensions node walks its child nodes. Each child is expected to
            // have a DimensionID element.
            foreach (XmlNode cubedim in mfsCubeXmlDoc.SelectSingleNode("Cube/Dimensions"))
            {
                dimnode = cubenode.SelectSingleNode(String.Format("Dimensions/Dimension[@ID='{0:s}']", cubedim.SelectSingleNode("DimensionID").InnerText));
                if (dimnode == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same comparison as HasCustomDimensions, but collects every unmatched
        /// DimensionID into a one-column table, in cube order. The table is rebuilt on each access
        /// and is empty when there is no custom dimension.
        /// </summary>
        public DataTable CustomDimensions
        {
            get
            {
                //Build table as a place to store the name and guid for the custom dims for this cube
                DataTable dimlist = new DataTable();
                // The single column, CustomDimension, holds DimensionID text. Despite the note
                // above, no GUID column is added.
                dimlist.Columns.Add("CustomDimension");

                string strMfsCubeDefinition = myITAHelper.GetASObjectDefinition("CubeID", this.Name);
                XmlDocument mfsCubeXmlDoc = new XmlDocument();
                mfsCubeXmlDoc.LoadXml(strMfsCubeDefinition);
               
                XmlDocument cubemapXmlDoc = new XmlDocument();
                cubemapXmlDoc.LoadXml(myITAHelper.GetCubesMap());
                XmlNode cubenode = cubemapXmlDoc.SelectSingleNode(string.Format("/ASDB/Cubes/Cube[@ID='{0:s}']", this.Name));

                // go through each dimension in the cube and find those that are not in the cube map xml.
                // so basically, take the inverse of the set of cube map dimensions where
                // all cube dims are in cube map dims, so cube map dims subtract cube dims exclude
                // any dims that are not in cube dims.
                XmlNode dimnode;
                foreach (XmlNode cubedim in mfsCubeXmlDoc.SelectSingleNode("Cube/Dimensions"))
                {
                    dimnode = cubenode.SelectSingleNode(String.Format("Dimensions/Dimension[@ID='{0:s}']", cubedim.SelectSingleNode("DimensionID").InnerText));
                    if (dimnode == null)
                    {
                        dimlist.Rows.Add(cubedim.SelectSingleNode("DimensionID").InnerText);
                    }
                }
                return dimlist;
            }
        }


        /// <summary>
        /// Lists single-row data classes reachable from resource types derived from the cube's
        /// Computer or Asset base type that are not yet in the cube, in columns DCName and DCGuid.
        /// Each access queries the database again.
        /// </summary>
        public DataTable AvailableDataClasses
        {
            get
            {
                // Returned with no columns when the cube has neither a Computer nor an Asset
                // dimension in the map.
                DataTable sqlRtn = new DataTable();
                string strSql = "";
                DataTable dt = new DataTable();
                
                try
                {
                    SqlDataAdapter dataAdapter;

                    XmlDocument mapXml = new XmlDocument();

                    // A map that fails to load is ignored. mapXml stays empty, both lookups below
                    // return null, and the property returns the column-less table.
                    try
                    {
                        mapXml.LoadXml(myITAHelper.GetCubesMap());
                    }
                    catch { }

                    // find out if we're dealing with computer or asset based cube and
                    // set up resource guid accordingly.
                    /* Note:
                     *  This function does not actually save computer/asset options into the metadata
                     *  as such if you create a neew cube here and try to reflect it back later by 
                     *  searching for granularity or possible data class options the winout out because
                     *  there are none. So we're going to try the computer resource type first( since that is easiear )
                     *  and then try the asset type.
                     */
                    string strResourceTypeGuid = string.Empty;
                    // Computer is tried first. Its base resource type GUID is fed to the SQL only
                    // when the map lists a Computer dimension for this cube.
                    XmlNode cubeDimNodeCheck = mapXml.SelectSingleNode(string.Format("/ASDB/Cubes/Cube[@ID='{0:s}']/Dimensions/Dimension[@ID = 'Computer']", this.Name));
                    if (cubeDimNodeCheck == null)
                    {
                        cubeDimNodeCheck = mapXml.SelectSingleNode(string.Format("/ASDB/Cubes/Cube[@ID='{0:s}']/Dimensions/Dimension[@ID = 'Asset']", this.Name));
                        if (cubeDimNodeCheck == null){
                            // there is something wrong here, should never see this.
                        }
                        else
                        {
                            // resource guid for asset
                            strResourceTypeGuid = "B9EE0AB2-AE0E-4867-BF4C-41D4A382163B";
                        }
                        
                    }
                    else
                    {
                        // resource guid for computer
                        strResourceTypeGuid = "493435F7-3B17-4C4C-B07F-C23E7AB7781F";
                    }

                    // A null here means neither dimension was found, which covers the empty branch
                    // above.
                    if (cubeDimNodeCheck == null)
                    {
                        //no computer or asset dimension was found for this cube so theere is nothing to coordinate with
                        return sqlRtn;
                    }

                    // Columns are added only after the grain check. Callers can therefore tell "no
                    // grain" (no columns) apart from "nothing available" (columns but no rows).
                    sqlRtn.Columns.Add("DCName");
                    sqlRtn.Columns.Add("DCGuid");
              
                    // The context is disposed when the using block ends, including when an
                    // exception propagates.
                    using (DatabaseContext dbContext = DatabaseContext.GetContext())
                    {
                        try
                        {
                            // The inner select finds every resource type whose base is the chosen
                            // type. The joins then reach data classes attached to the base types
                            // of those types through ResourceTypeDataClass. MultiRow = 0 keeps
                            // only single-row data classes, and the result is de-duplicated and
                            // sorted by name.
                            strSql = @"
                                        select distinct
                                            dc.Name, dc.Guid 
                                            FROM 
                                            ResourceTypeHierarchy rth
                                            join ResourceTypeDataClass  rtdc on rth.BaseResourceTypeGuid = rtdc.ResourceTypeGuid
                                            JOIN vResourceDataClass rdc ON rdc.DataClassGuid = rtdc.ResourceDataClassGuid
                                            join DataClass dc on rdc.DataClassGuid = dc.Guid
                                        WHERE 
                                            -- this line below will pick up data classes applied to resource types that inherit from Computer/Asset
                                            rth.ResourceTypeGuid in (select ResourceTypeGuid from ResourceTypeHierarchy where BaseResourceTypeGuid = '{0:s}')
                                            and dc.MultiRow = 0
                                            -- exclude dataclasses we already have coverage in the computer dim:
                                            --and dc.DataTableName not in 
                                            --    ('Inv_AeX_AC_Identification'
                                            --    , 'Inv_Manufacturer'
                                            --    , 'Inv_Identity'
                                            --    , 'Inv_Serial_Number')
                                        group by dc.Guid, dc.Name	order by dc.Name";
                            // Fills the single {0:s} placeholder with the chosen base resource
                            // type GUID.
                            strSql = String.Format(strSql, strResourceTypeGuid);
                            dataAdapter = (SqlDataAdapter)dbContext.CreateDataAdapter(strSql);
                            dataAdapter.Fill(dt);
                            // Each candidate replaces the dataClass field so HasDataClass checks
                            // that table. After the loop, the field holds the last row's data
                            // class, and later calls on this instance will use it.
                            foreach (DataRow row in dt.Rows)
                            {
                                // Column 1 is the GUID and column 0 the name, following the select
                                // order. Guid parsing throws a FormatException on text it cannot
                                // parse.
                                dataClass = new DataClass(new Guid(row[1].ToString()), row[0].ToString());
                                // Each check re-fetches the cube definition and every dimension
                                // definition, so the cost grows with rows times cube dimensions.
                                if (!HasDataClass())
                                {
                                    sqlRtn.Rows.Add(row[0].ToString(), row[1].ToString());
                                }
                            }
                        }
                        catch
                        {
                            // Rethrows unchanged to the outer handler.
                            throw;
                        }

                    }
                }
                catch
                {
                    // Rethrows unchanged, so SQL and Analysis Services errors reach the caller of
                    // the property.
                    throw;
                }
                // Returns only the data classes not yet represented by any cube dimension's key
                // table.
                return sqlRtn;
            }

        }



    }

}
