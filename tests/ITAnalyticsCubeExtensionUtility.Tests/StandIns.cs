using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Altiris.NS.ContextManagement;
using Microsoft.Win32;
using Xunit;

// the settings in the registry are the process's own: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Tests
{
    // For one test: a fresh copy of the sample Analysis Services folder, and the SQL Server stand-in on
    // a free port of 127.0.0.1 with a fresh copy of the sample CMDB; the settings point at them.
    internal sealed class StandIns : IDisposable
    {
        /// <summary>
        /// The Data folder beside the test binaries holds the AS sample and cmdb.sql.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart from the others.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cube-extension-" + Guid.NewGuid().ToString("N"));
        private readonly Process sqlServer;
        private readonly string connectionString;

        public StandIns()
        {
            CopyFolder(Path.Combine(Data, "AS"), Path.Combine(folder, "AS"));

            string standIn = typeof(StandIns).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value;
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", "\"" + standIn + "\" 0 \"" + Path.Combine(folder, "Symantec_CMDB.db") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This blocks until the first line arrives and gives null if the process exits first.
            string listening = sqlServer.StandardOutput.ReadLine();
            if (listening == null || !listening.StartsWith("listening on"))
            {
                throw new InvalidOperationException("The SQL Server stand-in " + standIn + " did not start.");
            }
            string port = listening.Split(':').Last();
            connectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=Symantec_CMDB;User ID=sa;Password=sa";

            // CreateSubKey opens the key for writing and creates it if absent. Both platform code
            // and the tests read this connection string.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DatabaseContext.SettingKey))
            {
                key.SetValue(DatabaseContext.SettingValue, connectionString);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Altiris\AIM\Configuration\ITAConfiguration"))
            {
                // The Analysis Services "server" is the copied folder's path.
                key.SetValue("ITAAnalysisServerName", Path.Combine(folder, "AS"));
                key.SetValue("ITAAnalysisServerDatabaseName", "ITAnalytics");
            }

            // The script is split at lines holding only GO, with optional trailing whitespace, and
            // each batch is sent as its own query.
            foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(Data, "cmdb.sql")), @"^GO\s*$", RegexOptions.Multiline))
            {
                Query(batch);
            }
        }

        /// <summary>
        /// Each call opens its own connection. Fill opens and closes it, and the whole result comes
        /// back as one table.
        /// </summary>
        public DataTable Query(string sql)
        {
            DataTable result = new DataTable();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                new SqlDataAdapter(sql, connection).Fill(result);
            }
            return result;
        }

        public void Dispose()
        {
            sqlServer.Kill();
            // Waiting for exit lets the process release the database file before the folder is
            // deleted.
            sqlServer.WaitForExit();
            // Pooled connections to the stopped server are dropped so later tests do not reuse
            // them.
            SqlConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is the part after from and its separator, e.g.
                // ".../Data/AS/x/y.xml" becomes "x/y.xml" under to.
                string copy = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }
}
