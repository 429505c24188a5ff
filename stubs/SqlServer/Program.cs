// Stand-in for SQL Server: listens on port 1433 of this machine and speaks as much TDS as
// System.Data.SqlClient uses to sign in and to read a query's column schema (FillSchema). The
// sign-in's Kerberos token is accepted without checking. Each query goes to SQLite over the
// CREATE TABLE statements in AdventureWorksDW2012.sql; a query that SQLite rejects comes back
// as a TDS error.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        static readonly string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AdventureWorksDW2012.sql"));

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var sqlite = new SqliteConnection("Data Source=:memory:"))
            {
                sqlite.Open();
                // Each connection builds its own in-memory SQLite database from the schema script,
                // so connections share nothing and the tables hold no rows, unlike SQL Server's
                // one shared database.
                new SqliteCommand(schema, sqlite).ExecuteNonQuery();
                try
                {
                    while (true)
                    {
                        byte[] message = ReadMessage(stream, out byte type);
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // PRELOGIN: version, encryption not supported, no instance, no MARS.
                            writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            // LOGIN7: LOGINACK for TDS 7.4, then DONE.
                            Token(writer, 0xAD, w =>
                            {
                                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                BVarChar(w, "SqlServer");
                                w.Write(new byte[] { 11, 0, 0, 0 });
                            });
                            Done(writer, 0);
                        }
                        else if (type == 0x01)
                        {
                            Batch(writer, sqlite, message);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Answers a SQL batch with the column metadata of its query and no rows, as FillSchema
        /// asks with SET FMTONLY ON.
        /// </summary>
        static void Batch(BinaryWriter writer, SqliteConnection sqlite, byte[] message)
        {
            int headersLength = BitConverter.ToInt32(message, 0);
            string text = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            // The FMTONLY and NO_BROWSETABLE settings are stripped, and every batch is answered
            // with column metadata only. SQL Server honours these settings and returns rows when
            // FMTONLY is off.
            string query = Regex.Replace(text, @"SET (FMTONLY|NO_BROWSETABLE) (ON|OFF);?", "", RegexOptions.IgnoreCase).Trim();
            try
            {
                using (SqliteDataReader reader = new SqliteCommand(query, sqlite).ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    writer.Write((byte) 0x81);
                    writer.Write((ushort) reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string declared = reader.GetDataTypeName(i).ToLowerInvariant();
                        writer.Write(0);
                        writer.Write((ushort) 1);
                        // Only a few column descriptions are sent. A declared type containing
                        // "int" gets one of two descriptions, depending on whether it contains
                        // "bigint", and every other type gets the same NVARCHAR one. SQL Server
                        // describes each column by its own type.
                        if (declared.Contains("int"))
                        {
                            writer.Write(new byte[] { 0x26, (byte) (declared.Contains("bigint") ? 8 : 4) });
                        }
                        else
                        {
                            // NVARCHAR(4000): SQLite reports the declared type without its length.
                            writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        }
                        BVarChar(writer, reader.GetName(i));
                    }
                }
                Done(writer, 0);
            }
            catch (SqliteException e)
            {
                Token(writer, 0xAA, w =>
                {
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort) e.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(w, "SqlServer");
                    BVarChar(w, "");
                    w.Write(1);
                });
                Done(writer, 2);
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] message)
        {
            int length = message.Length + 8;
            // The whole reply goes out as one packet however long it is, whereas SQL Server splits
            // replies into packets no larger than the negotiated packet size.
            stream.Write(new byte[] { 4, 1, (byte) (length >> 8), (byte) length, 0, 0, 1, 0 });
            stream.Write(message);
        }

        static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort) body.Length);
            writer.Write(body.ToArray());
        }

        static void Done(BinaryWriter writer, ushort status)
        {
            writer.Write((byte) 0xFD);
            writer.Write(status);
            writer.Write((ushort) 0);
            writer.Write(0L);
        }

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte) text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
