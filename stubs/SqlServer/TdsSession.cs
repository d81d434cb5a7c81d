// Stand-in for SQL Server: one client connection speaking TDS 7.4, as System.Data.SqlClient does:
// PRELOGIN (answered with no encryption), LOGIN7 (answered with a login acknowledgement), then SQL
// batches, whose result sets go back with SQL Server's types, and whose errors go back as errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsSession
    {
        private const int PacketSize = 4096;
        private const byte Reply = 0x04;

        // Latin1_General_CI_AS: LCID 1033, case and accent rules, sort id 52
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Stream stream;
        private readonly Cmdb cmdb;
        private byte packetId;

        public TdsSession(Stream stream, Cmdb cmdb)
        {
            this.stream = stream;
            this.cmdb = cmdb;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12:
                            Send(PreLogin());
                            break;
                        case 0x10:
                            // The LOGIN7 message is never read, so any login and password are
                            // accepted and the session opens in this stub's own database, whereas
                            // SQL Server checks credentials and the requested database and can
                            // refuse the login.
                            Send(Login());
                            break;
                        case 0x01:
                            Send(Batch(message));
                            break;
                        case 0x06:
                            Send(Done(0x0020, 0));
                            break;
                        // SqlClient sends parameterized commands as RPC requests, and these get an
                        // error here, while SQL Server runs them.
                        default:
                            Send(Error("The request type " + type + " is not supported."));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Send(byte[] message)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Every session reports the same fixed session id in the packet header, where SQL
                // Server gives each connection its own.
                packet[5] = 0x33;
                packet[6] = ++packetId;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < message.Length);
            stream.Flush();
        }

        private static byte[] PreLogin()
        {
            // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[][] values =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 }
            };
            MemoryStream ms = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length }, 0, 5);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] value in values)
            {
                ms.Write(value, 0, value.Length);
            }
            return ms.ToArray();
        }

        private byte[] Login()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);

            // ENVCHANGE: database, then collation
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * cmdb.Name.Length));
            w.Write((byte)1);
            WriteBVarChar(w, cmdb.Name);
            w.Write((byte)0);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);

            // LOGINACK: T-SQL interface, TDS 7.4, program name and version
            const string program = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, program);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            w.Write(Done(0, 0));
            return ms.ToArray();
        }

        private byte[] Batch(byte[] message)
        {
            // ALL_HEADERS first: its total length leads it
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                List<Cmdb.Result> results = cmdb.ExecuteBatch(sql);
                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i].Columns != null)
                    {
                        WriteResultSet(w, results[i]);
                    }
                    ushort status = (ushort)((results[i].Count >= 0 ? 0x10 : 0) | (i < results.Count - 1 ? 0x01 : 0));
                    w.Write(Done(status, Math.Max(results[i].Count, 0)));
                }
                if (results.Count == 0)
                {
                    w.Write(Done(0, 0));
                }
            }
            catch (Exception e)
            {
                w.Write(Error(e is Cmdb.SqlError ? e.Message : e.GetBaseException().Message));
            }
            return ms.ToArray();
        }

        private static void WriteResultSet(BinaryWriter w, Cmdb.Result result)
        {
            // COLMETADATA
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            foreach (Cmdb.Column column in result.Columns)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (column.Type)
                {
                    case SqlType.NVarChar:
                        w.Write((byte)0xE7);
                        // Every string column is described as nvarchar(max) whatever length it was
                        // declared with, whereas SQL Server reports the declared length.
                        w.Write((ushort)0xFFFF);
                        w.Write(Collation);
                        break;
                    case SqlType.Int:
                        w.Write(new byte[] { 0x26, 4 });
                        break;
                    case SqlType.BigInt:
                        w.Write(new byte[] { 0x26, 8 });
                        break;
                    case SqlType.Bit:
                        w.Write(new byte[] { 0x68, 1 });
                        break;
                    case SqlType.UniqueIdentifier:
                        w.Write(new byte[] { 0x24, 16 });
                        break;
                    case SqlType.DateTime:
                        w.Write(new byte[] { 0x6F, 8 });
                        break;
                    case SqlType.Float:
                        w.Write(new byte[] { 0x6D, 8 });
                        break;
                }
                WriteBVarChar(w, column.Name);
            }

            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(w, result.Columns[i].Type, row[i]);
                }
            }
        }

        private static void WriteValue(BinaryWriter w, SqlType type, object value)
        {
            if (value == null || value is DBNull)
            {
                if (type == SqlType.NVarChar)
                {
                    w.Write(ulong.MaxValue);
                }
                else
                {
                    w.Write((byte)0);
                }
                return;
            }

            switch (type)
            {
                case SqlType.NVarChar:
                    // nvarchar(max) goes as partly length-prefixed chunks
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write((uint)text.Length);
                        w.Write(text);
                    }
                    w.Write(0u);
                    break;
                case SqlType.Int:
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    break;
                case SqlType.BigInt:
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case SqlType.Bit:
                    string s = value as string;
                    w.Write((byte)1);
                    w.Write((byte)(s != null ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : (Convert.ToInt64(value) != 0 ? 1 : 0)));
                    break;
                case SqlType.UniqueIdentifier:
                    w.Write((byte)16);
                    w.Write(value is byte[] bytes ? bytes : Guid.Parse(value.ToString()).ToByteArray());
                    break;
                case SqlType.DateTime:
                    DateTime date = DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((int)(date.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case SqlType.Float:
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static byte[] Done(ushort status, long count)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write((ulong)count);
            return ms.ToArray();
        }

        private static byte[] Error(string message)
        {
            string server = Environment.MachineName;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, string.Empty);
            w.Write(1);
            w.Write(Done(0x0002, 0));
            return ms.ToArray();
        }

        private static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
