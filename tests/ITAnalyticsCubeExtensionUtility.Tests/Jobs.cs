using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Tests
{
    // The jobs as the windows run them, which WPF can't here: the classes that each page's worker
    // method calls, in its order and with its arguments.
    internal static class Jobs
    {
        // MainWindow.Init_DoWork (after RequirementsMet), and the refresh that ends each finish page:
        // the cubes with a Computer or Asset dimension, and those of them with custom dimensions
        public static List<string> CubesWithCustomDimensions(out List<string> cubes)
        {
            // cubes receives every cube in the order returned; the result holds only those with
            // custom dimensions.
            cubes = new List<string>();
            List<string> withCustomDimensions = new List<string>();
            DataSet dsCubeList = new ITAnalyticsHelper().GetDatabaseCubes();
            foreach (DataRow drCube in dsCubeList.Tables[0].Rows)
            {
                string cubeName = drCube["CUBE_NAME"].ToString();
                cubes.Add(cubeName);
                if (new Cube(cubeName).HasCustomDimensions())
                {
                    withCustomDimensions.Add(cubeName);
                }
            }
            return withCustomDimensions;
        }

        // AddDimension.PageDataClass.GetDataClasses_DoWork: name and guid of each data class offered
        public static Dictionary<string, string> DataClasses(string cubeName)
        {
            // Column 0 is the name and column 1 the guid. A duplicate name throws
            // ArgumentException.
            return new Cube(cubeName).AvailableDataClasses.Rows.Cast<DataRow>().ToDictionary(r => r[0].ToString(), r => r[1].ToString());
        }

        // AddDimension.PageFinish.AddDimension_DoWork
        public static void AddDimension(string cubeName, string dcGuid, string dimensionName)
        {
            // Everything but ASCII letters, digits and whitespace is removed, e.g. "Serial
            // Number!" gives "Serial Number". A malformed guid throws FormatException.
            DataClass dataclass = new DataClass(new Guid(dcGuid), Regex.Replace(dimensionName, "[^a-z0-9\\s]", "", RegexOptions.IgnoreCase));
            DSV dataclassDSV = new DSV(dataclass);
            Dimension dataclassDim = new Dimension(dataclass);
            // Keep the finish page's order: the User Defined view is altered before the dimension
            // is built, and the cube's own view before the cube gets the dimension.
            dataclassDSV.BuildUserDefinedDSV();
            dataclassDSV.AlterDSV("User Defined");
            dataclassDim.BuildUserDefinedDimension();
            Cube cube = new Cube(cubeName, dataclass);
            dataclassDSV.AlterDSV(cube.DSVName);
            cube.AddUserDefinedDimension();
        }

        // RemoveDimension.PageDimension.GetDimensions_DoWork
        public static List<string> CustomDimensions(string cubeName)
        {
            return new Cube(cubeName).CustomDimensions.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
        }

        // RemoveDimension.PageFinish.RemoveDimension_DoWork
        public static void RemoveDimension(string cubeName, string dimensionName)
        {
            // The cube's reference to the dimension goes first, then the dimension itself.
            new Cube(cubeName).DeleteUserDefinedDimension(dimensionName);
            new Dimension().DeleteUserDefinedDimension(dimensionName);
        }

        // an object's definition on the Analysis Services stand-in, as the program reads it
        public static XmlDocument Definition(string objectType, string id)
        {
            XmlDocument definition = new XmlDocument();
            // A missing object reads as "", which LoadXml rejects with XmlException.
            definition.LoadXml(new ITAnalyticsHelper().GetASObjectDefinition(objectType, id));
            return definition;
        }

        // a table of a data source view
        public static XmlNode Table(XmlDocument dsv, string table)
        {
            // The name goes into the XPath unquoted beyond the apostrophes, so it must hold no
            // apostrophe. Returns null when the table is absent.
            return dsv.SelectSingleNode("/DataSourceView/Schema/xs:schema/xs:element/xs:complexType/xs:choice/xs:element[@name='" + table + "']", Namespaces(dsv));
        }

        public static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // The prefixes Table and the tests use in their XPath.
            ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
            ns.AddNamespace("msdata", "urn:schemas-microsoft-com:xml-msdata");
            return ns;
        }
    }
}
