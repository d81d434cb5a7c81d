/*
 * Loads one data class's metadata from the database. It looks up the class's name and data table
 * by Guid, then reads the schema of that table's columns that are registered as attributes of the
 * class. The constructor does all the work inside one DatabaseContext, so an instance is either
 * fully populated or the constructor throws.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Altiris.NS;
using Altiris.NS.ContextManagement;
using Altiris.Common;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
	public class DataClass
	{
        /// <summary>
        /// Rows with COLUMN_NAME, CHARACTER_MAXIMUM_LENGTH, DATA_TYPE and ORDINAL_POSITION; the
        /// query has no ORDER BY, so the row order is whatever the server returns.
        /// </summary>
        public DataRowCollection Columns = null;

        public string TableName = string.Empty;

        public Guid ClassGuid = Guid.Empty;

        public string DataClassName = string.Empty;

        public string DimensionName = string.Empty;

		public DataClass(Guid classGuid, string thisDimensionName)
		{
            ClassGuid = classGuid;

            using (DatabaseContext dbContext = DatabaseContext.GetContext())
            {
                try
                {
                    string query = "select Name, DataTableName from DataClass where Guid='{0:s}'";
                    query = string.Format(query, classGuid.ToString());

                    SqlDataAdapter sqldatamap = (SqlDataAdapter)dbContext.CreateDataAdapter(query);
                    DataTable dtDataMap = new DataTable();
                    sqldatamap.Fill(dtDataMap);
                    // If no DataClass row has this Guid, Rows[0] throws and the exception leaves
                    // the constructor. The escaped table name is kept and reused as the filter in
                    // the column query below.
                    TableName = Escaping.Escape(dtDataMap.Rows[0]["DataTableName"].ToString(), EscapeFor.SqlFieldName);
                    DataClassName = dtDataMap.Rows[0]["Name"].ToString();
                    DimensionName = thisDimensionName;

                    // The inner joins keep only columns whose name matches an attribute of a data
                    // class backed by this same table, so the table's other columns are left out.
                    query = @"SELECT     INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME, INFORMATION_SCHEMA.COLUMNS.CHARACTER_MAXIMUM_LENGTH, 
											INFORMATION_SCHEMA.COLUMNS.DATA_TYPE, INFORMATION_SCHEMA.COLUMNS.ORDINAL_POSITION
						FROM         INFORMATION_SCHEMA.COLUMNS INNER JOIN
											DataClassAttribute ON INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME = DataClassAttribute.AttrName INNER JOIN
											DataClass ON DataClassAttribute.InvClassId = DataClass.id AND 
											INFORMATION_SCHEMA.COLUMNS.TABLE_NAME = DataClass.DataTableName
						WHERE     (INFORMATION_SCHEMA.COLUMNS.TABLE_NAME = '{0:s}')";
                    query = string.Format(query, TableName);

                    sqldatamap = (SqlDataAdapter)dbContext.CreateDataAdapter(query);
                    dtDataMap = new DataTable();
                    sqldatamap.Fill(dtDataMap);
                    Columns = dtDataMap.Rows;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
		}
	}
}
