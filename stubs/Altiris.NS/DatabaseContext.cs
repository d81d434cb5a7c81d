// Stand-in for the Symantec Management Platform's database context (the host program, not served).
// It opens a SqlConnection to the CMDB; the connection string is the setting
// HKLM\SOFTWARE\Altiris\eXpress\Notification Server, value ConnectionString.
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace Altiris.NS.ContextManagement
{
    public sealed class DatabaseContext : IDisposable
    {
        public const string SettingKey = @"SOFTWARE\Altiris\eXpress\Notification Server";
        public const string SettingValue = "ConnectionString";

        private readonly SqlConnection connection;

        private DatabaseContext(string connectionString)
        {
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        public static DatabaseContext GetContext()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingKey))
            {
                object connectionString = key == null ? null : key.GetValue(SettingValue);
                if (connectionString == null)
                {
                    throw new InvalidOperationException("The CMDB connection string is not set (HKLM\\" + SettingKey + ", " + SettingValue + ").");
                }
                return new DatabaseContext(connectionString.ToString());
            }
        }

        public IDbCommand CreateCommand(string sql)
        {
            return new SqlCommand(sql, connection);
        }

        public IDbDataAdapter CreateDataAdapter(string sql)
        {
            return new SqlDataAdapter(new SqlCommand(sql, connection));
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
