// Stand-in for SQL Server, the server of the Symantec CMDB: a console program that listens on 127.0.0.1
// and speaks the TDS protocol (TdsSession.cs) to System.Data.SqlClient, over a CMDB kept in SQLite
// (Cmdb.cs), whose T-SQL it bridges (TSql.cs).
// Usage: SqlServer <port, 0 for a free one> <SQLite database file>
// It prints "listening on 127.0.0.1:<port>" once it accepts connections.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file>");
                return 2;
            }

            Cmdb cmdb = new Cmdb(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new TdsSession(client.GetStream(), cmdb).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
