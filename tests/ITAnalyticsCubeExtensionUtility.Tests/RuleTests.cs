using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Tests
{
    public class RuleTests : IDisposable
    {
        private readonly StandIns standIns = new StandIns();

        public void Dispose()
        {
            standIns.Dispose();
        }

        [Fact]
        public void DimensionAndDataSourceViewMapTheColumnTypes()
        {
            // The first steps of an add are run here without attaching anything to a cube, so only
            // the dimension and the "User Defined" view are built.
            DataClass dataClass = new DataClass(new Guid(Jobs.DataClasses("Computer Inventory")["Serial Number"]), "Serial Number");
            DSV dsv = new DSV(dataClass);
            dsv.BuildUserDefinedDSV();
            dsv.AlterDSV("User Defined");
            new Dimension(dataClass).BuildUserDefinedDimension();

            XmlDocument dimension = Jobs.Definition("DimensionID", "Serial Number");
            // These are the expected Analysis Services key types per column. Text and guid columns
            // both map to WChar.
            Dictionary<string, string> dataTypes = new Dictionary<string, string>
            {
                { "Serial Number", "WChar" }, { "Verified", "Boolean" }, { "Last Checked", "Date" }, { "Slot Count", "Integer" }, { "Chassis Guid", "WChar" }
            };
            foreach (KeyValuePair<string, string> column in dataTypes)
            {
                // Attribute IDs are the dimension name, " - ", and the column name, e.g. "Serial
                // Number - Slot Count".
                XmlNode key = dimension.SelectSingleNode("/Dimension/Attributes/Attribute[ID='Serial Number - " + column.Key + "']/KeyColumns/KeyColumn");
                Assert.Equal(column.Value, key.SelectSingleNode("DataType").InnerText);
                // Spaces in column IDs are XML-encoded, so "Last Checked" becomes
                // "Last_x0020_Checked".
                Assert.Equal(column.Key.Replace(" ", "_x0020_"), key.SelectSingleNode("Source/ColumnID").InnerText);
            }

            XmlDocument userDefined = Jobs.Definition("DataSourceViewID", "User Defined");
            XmlNamespaceManager ns = Jobs.Namespaces(userDefined);
            XmlNode table = Jobs.Table(userDefined, "Inv_Serial_Number");
            // The string column keeps its length limit as an XSD maxLength restriction.
            Assert.Equal("64", table.SelectSingleNode(".//xs:element[@name='Serial_x0020_Number']/xs:simpleType/xs:restriction/xs:maxLength/@value", ns).Value);
            Assert.Equal("xs:boolean", table.SelectSingleNode(".//xs:element[@name='Verified']/@type", ns).Value);
            Assert.Equal("xs:dateTime", table.SelectSingleNode(".//xs:element[@name='Last_x0020_Checked']/@type", ns).Value);
            Assert.Equal("xs:int", table.SelectSingleNode(".//xs:element[@name='Slot_x0020_Count']/@type", ns).Value);
            // The guid column is identified by msdata:DataType. Its value begins with System.Guid
            // and may carry more text after it.
            Assert.StartsWith("System.Guid", table.SelectSingleNode(".//xs:element[@name='Chassis_x0020_Guid']/@msdata:DataType", ns).Value);
        }

        [Fact]
        public void SecondCustomDimensionKeepsTheUserDefinedDataSourceView()
        {
            Dictionary<string, string> offered = Jobs.DataClasses("Computer Inventory");
            Jobs.AddDimension("Computer Inventory", offered["Serial Number"], "Serial Number");
            // The second dimension's table name follows the dimension name: "VM Host" gives
            // Inv_VM_Host.
            Jobs.AddDimension("Computer Inventory", offered["Virtual Machine Host"], "VM Host");

            Jobs.RemoveDimension("Computer Inventory", "Serial Number");

            XmlDocument userDefined = Jobs.Definition("DataSourceViewID", "User Defined");
            // Unlike the single-dimension remove in JobTests, the "User Defined" view stays here.
            // It loses only the removed dimension's table.
            Assert.Null(Jobs.Table(userDefined, "Inv_Serial_Number"));
            Assert.NotNull(Jobs.Table(userDefined, "Inv_VM_Host"));
            Assert.Equal(new[] { "VM Host" }, Jobs.CustomDimensions("Computer Inventory"));
            // The remaining dimension's CMDB view, vITAnalytics_CMDB_UD_VMHost, is untouched and
            // still returns its one row.
            Assert.Single(standIns.Query("select * from vITAnalytics_CMDB_UD_VMHost").Rows);
        }

        [Fact]
        public void ViewStaysWhenNoCmdbHoldsTheTable()
        {
            string serialNumber = Jobs.DataClasses("Computer Inventory")["Serial Number"];
            Jobs.AddDimension("Computer Inventory", serialNumber, "Serial Number");
            // Rewriting this item's State switches off IncludeLocalCMDB.
            standIns.Query("update Item set State = '<item><IncludeLocalCMDB>False</IncludeLocalCMDB></item>' where Guid = '051bbf59-285b-4917-856f-d05a7374a858'");

            // an add of the same dimension to another cube begins so: the local CMDB is left out and there is no linked one
            Exception e = Assert.Throws<Exception>(() => new DSV(new DataClass(new Guid(serialNumber), "Serial Number")).BuildUserDefinedDSV());
            Assert.Contains("Inv_Serial_Number", e.Message);
            // The failed rebuild does not drop the view made by the first add, so both of its rows
            // are still there.
            Assert.Equal(2, standIns.Query("select * from vITAnalytics_CMDB_UD_SerialNumber").Rows.Count);
        }

        [Fact]
        public void AvailableDataClassesFollowTheCubesResourceType()
        {
            Assert.Equal(new[] { "Purchase Details" }, Jobs.DataClasses("Asset Contracts").Keys);
            // A cube with no data class to offer yields an empty dictionary, not an error.
            Assert.Empty(Jobs.DataClasses("Event Summary"));
        }

        [Fact]
        public void DsvNameFailsForACubeMissingFromTheMap()
        {
            // DSVName comes from the dependency map. A cube absent from that map throws a plain
            // Exception with this exact message.
            Assert.Equal("Computer Inventory", new Cube("Computer Inventory").DSVName);
            Exception e = Assert.Throws<Exception>(() => new Cube("Software Compliance").DSVName);
            Assert.Equal("Cube DSV node not found for cube Software Compliance", e.Message);
        }

        [Fact]
        public void RequirementsMetFailsWhenTheItemCannotBeRead()
        {
            // Deleting this item makes RequirementsMet fail, with a message that mentions
            // db_owner.
            standIns.Query("delete from Item where Guid = 'ce7c50d0-7f50-413d-bb4a-44e28b60245a'");
            Exception e = Assert.Throws<Exception>(() => ITAnalyticsHelper.RequirementsMet());
            Assert.Contains("db_owner", e.Message);
        }
    }
}
