using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets fresh copies of the sample
        /// CMDB and Analysis Services folder, and Dispose removes them afterwards.
        /// </summary>
        private readonly StandIns standIns = new StandIns();

        public void Dispose()
        {
            standIns.Dispose();
        }

        [Fact]
        public void StartListsTheComputerAndAssetCubesInNameOrder()
        {
            // The cube list is only read once RequirementsMet passes, as in the start window's
            // order.
            Assert.True(ITAnalyticsHelper.RequirementsMet());
            List<string> cubes;
            // In the sample, no cube has custom dimensions yet, and the out list holds every cube
            // with a Computer or Asset dimension.
            Assert.Empty(Jobs.CubesWithCustomDimensions(out cubes));
            Assert.Equal(new[] { "Asset Contracts", "Computer Inventory" }, cubes);
        }

        [Fact]
        public void AddDimensionBuildsTheDimensionFromTheDataClass()
        {
            Dictionary<string, string> offered = Jobs.DataClasses("Computer Inventory");
            // Before any add, both data classes are offered for this cube.
            Assert.Equal(new[] { "Serial Number", "Virtual Machine Host" }, offered.Keys);

            // The "!" is stripped, because AddDimension keeps only letters, digits and whitespace,
            // so the dimension's ID becomes "Serial Number".
            Jobs.AddDimension("Computer Inventory", offered["Serial Number"], "Serial Number!");

            XmlDocument cube = Jobs.Definition("CubeID", "Computer Inventory");
            Assert.NotNull(cube.SelectSingleNode("/Cube/Dimensions/Dimension[ID='Serial Number'][DimensionID='Serial Number']"));
            // the sample cube's first measure group has no Computer granularity: the next one still gets the dimension
            Assert.NotNull(cube.SelectSingleNode("/Cube/MeasureGroups/MeasureGroup/Dimensions/Dimension[CubeDimensionID='Serial Number']"
                + "/Attributes/Attribute[Type='Granularity']/KeyColumns/KeyColumn/Source[TableID='vComputerInventory'][ColumnID='ResourceGuid']"));
            // AddDimension alters two views: the data class table lands in "User Defined" and in
            // the cube's own data source view.
            Assert.NotNull(Jobs.Table(Jobs.Definition("DataSourceViewID", "User Defined"), "Inv_Serial_Number"));
            Assert.NotNull(Jobs.Table(Jobs.Definition("DataSourceViewID", "Computer Inventory"), "Inv_Serial_Number"));
            // The CMDB view name is the dimension name without its space, and the trailing
            // underscore in the LIKE pattern matches any one character.
            Assert.Equal(2, standIns.Query("select * from vITAnalytics_CMDB_UD_SerialNumber where [Serial Number] like 'SN-447_'").Rows.Count);
            // A data class already used by the cube is no longer offered for it.
            Assert.Equal(new[] { "Virtual Machine Host" }, Jobs.DataClasses("Computer Inventory").Keys);
            List<string> cubes;
            // After the add, the cube counts as having custom dimensions.
            Assert.Equal(new[] { "Computer Inventory" }, Jobs.CubesWithCustomDimensions(out cubes));
        }

        [Fact]
        public void RemoveDimensionTakesTheCustomDimensionAway()
        {
            Jobs.AddDimension("Computer Inventory", Jobs.DataClasses("Computer Inventory")["Serial Number"], "Serial Number");
            Assert.Equal(new[] { "Serial Number" }, Jobs.CustomDimensions("Computer Inventory"));

            // RemoveDimension takes the dimension out of the cube first and then deletes the
            // dimension object itself.
            Jobs.RemoveDimension("Computer Inventory", "Serial Number");

            XmlDocument cube = Jobs.Definition("CubeID", "Computer Inventory");
            // Neither the cube dimension nor any measure group reference to it remains.
            Assert.Null(cube.SelectSingleNode("//Dimension[ID='Serial Number' or CubeDimensionID='Serial Number']"));
            // A missing object gives an empty definition string rather than an error.
            Assert.Equal(string.Empty, new ITAnalyticsHelper().GetASObjectDefinition("DimensionID", "Serial Number"));
            Assert.Empty(standIns.Query("select name from sysobjects where name = 'vITAnalytics_CMDB_UD_SerialNumber'").Rows);
            // With its only custom dimension gone, the "User Defined" data source view is removed
            // as well.
            Assert.False(new ITAnalyticsHelper().DataSourceViewExists("User Defined"));
            List<string> cubes;
            Assert.Empty(Jobs.CubesWithCustomDimensions(out cubes));
        }
    }
}
