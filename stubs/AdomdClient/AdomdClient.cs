// Stand-in for the ADOMD.NET client (Microsoft.AnalysisServices.AdomdClient), used on builds off Windows:
// the members this utility calls, answered by the server stand-in in AnalysisServer.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// Open takes Data Source as a local folder served by AnalysisServer instead of connecting to
    /// an Analysis Services instance. Schema requests and commands then go to that object, and both
    /// throw InvalidOperationException until Open is called.
    /// </summary>
    public class AdomdConnection : IDisposable
    {
        private readonly DbConnectionStringBuilder properties = new DbConnectionStringBuilder();
        private AnalysisServer server;

        public AdomdConnection(string connectionString)
        {
            properties.ConnectionString = connectionString;
        }

        public void Open()
        {
            server = new AnalysisServer(properties["Data Source"].ToString());
        }

        public void Close()
        {
            server = null;
        }

        public void Dispose()
        {
            Close();
        }

        public DataSet GetSchemaDataSet(string schemaName, AdomdRestrictionCollection restrictions)
        {
            return Server.Discover(schemaName, restrictions.Values);
        }

        internal AnalysisServer Server
        {
            get
            {
                if (server == null)
                {
                    throw new InvalidOperationException("The connection is not open.");
                }
                return server;
            }
        }
    }

    public class AdomdRestrictionCollection
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, object value)
        {
            Values[name] = Convert.ToString(value);
        }
    }

    public class AdomdCommand
    {
        private readonly string commandText;
        private readonly AdomdConnection connection;

        public AdomdCommand(string commandText, AdomdConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public int ExecuteNonQuery()
        {
            connection.Server.Execute(commandText);
            return 1;
        }
    }

    public class AdomdConnectionException : Exception
    {
        public AdomdConnectionException(string message) : base(message)
        {
        }
    }

    public class AdomdErrorResponseException : Exception
    {
        public AdomdErrorResponseException(string message) : base(message)
        {
        }
    }
}
