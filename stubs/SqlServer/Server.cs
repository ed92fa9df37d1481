// A stand-in for SQL Server, not SQL Server itself: it keeps the tables that schema files create in
// memory and speaks just enough TDS 7.4 (no TLS, any SQL login) for TableFill's TRUNCATE and
// parameterized INSERT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class Server
    {
        /// <summary>
        /// Each table by name: its rows in the order stored, each column name to its value.
        /// </summary>
        public readonly Dictionary<string, List<Dictionary<string, object>>> Tables = new(StringComparer.OrdinalIgnoreCase);
        public readonly int                                                   Port;

        // Started as: PORT SCHEMA.sql...
        static void Main(string[] args)
        {
            Server server = new(int.Parse(args[0]), args[1..]);
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}, tables: {string.Join(", ", server.Tables.Keys)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port, params string[] schemaFiles)
        {
            foreach (string file in schemaFiles)
            {
                foreach (Match table in Regex.Matches(File.ReadAllText(file), @"CREATE\s+TABLE\s+([\w.]+)", RegexOptions.IgnoreCase))
                {
                    Tables[table.Groups[1].Value] = new();
                }
            }
            TcpListener listener = new(IPAddress.Loopback, port);
                        listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(Stream stream)
        {
            try
            {
                while (true)
                {
                    // A message is packets with an 8-byte header; status bit 0 marks the last one.
                    MemoryStream message = new();
                    byte[]       header  = new byte[8];
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(data);
                        message.Write(data);
                    } while ((header[1] & 1) == 0);
                    byte[] m = message.ToArray();

                    byte[] reply = header[0] switch
                    {
                        // PRELOGIN: VERSION, and ENCRYPTION 2 (not supported)
                        0x12 => [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2],
                        // LOGIN7: collation ENVCHANGE, LOGINACK for TDS 7.4, DONE
                        0x10 => [0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0, .. Done(0xFD, 0, 0)],
                        // SQL batch: ALL_HEADERS, then the text
                        0x01 => Execute(Encoding.Unicode.GetString(m[BitConverter.ToInt32(m)..]), null, 0xFD),
                        // RPC sp_executesql
                        _    => Rpc(m)
                    };
                    stream.Write([4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0, .. reply]);
                }
            }
            catch (IOException)
            {
            }
        }

        byte[] Rpc(byte[] m)
        {
            // ALL_HEADERS, 0xFFFF, procedure id 10, 2 option bytes; then the statement, the
            // declarations and the values, each with a name, a status byte, its type and its value.
            List<(string Name, object Value)> parameters = new();
            for (int at = BitConverter.ToInt32(m) + 6; at < m.Length; )
            {
                string name  = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                       at   += 2 + m[at] * 2;
                byte   type  = m[at];
                       at   += type == 0xE7 ? 8 : 2;
                int    size  = type == 0xE7 ? BitConverter.ToUInt16(m, at++) : m[at];
                parameters.Add((name, type switch
                {
                    0x26 => size == 4 ? (object)BitConverter.ToInt32(m, at + 1) : m[at + 1],
                    // scale 7: 5 bytes of 100 ns ticks
                    0x29 => new TimeOnly(BitConverter.ToUInt32(m, at + 1) | (long)m[at + 5] << 32),
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at + 1)).AddTicks(BitConverter.ToInt32(m, at + 5) * 100000L / 3),
                    _    => Encoding.Unicode.GetString(m, at + 1, size)
                }));
                at += size + 1;
            }
            return Execute((string)parameters[0].Value, parameters, 0xFE);
        }

        byte[] Execute(string sql, List<(string Name, object Value)> parameters, byte done)
        {
            Match  statement = Regex.Match(sql, @"(?:truncate\s+table|INSERT\s+INTO)\s+([\w.]+)(?:\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\))?", RegexOptions.IgnoreCase);
            string name      = statement.Groups[1].Value;
            if (!Tables.TryGetValue(name, out List<Dictionary<string, object>> table))
            {
                // ERROR: number 208, state 1, class 16, the text, no server or procedure name, line 1
                byte[] text  = Encoding.Unicode.GetBytes($"Invalid object name '{name}'.");
                byte[] error = [208, 0, 0, 0, 1, 16, (byte)(text.Length / 2), 0, .. text, 0, 0, 1, 0, 0, 0];
                return [0xAA, (byte)error.Length, 0, .. error, .. Done(done, 2, 0)];
            }
            lock (table)
            {
                if (!statement.Groups[2].Success)
                {
                    table.Clear();
                    return Done(done, 0, 0);
                }
                string[]                   columns = statement.Groups[2].Value.Split(',', StringSplitOptions.TrimEntries);
                string[]                   values  = statement.Groups[3].Value.Split(',', StringSplitOptions.TrimEntries);
                Dictionary<string, object> row     = new();
                for (int i = 0; i < columns.Length; i++)
                {
                    row[columns[i]] = parameters.First(p => p.Name == values[i]).Value;
                }
                table.Add(row);
                Console.WriteLine($"{name} row {table.Count}: " + string.Join(", ", row.Select(c => $"{c.Key}={(c.Value is TimeOnly t ? t.ToString("HH:mm:ss.fff") : c.Value)}")));
                return Done(done, 0x10, 1);
            }
        }

        // DONE or DONEPROC: status, current command, row count
        static byte[] Done(byte token, byte status, long count) => [token, status, 0, 0, 0, .. BitConverter.GetBytes(count)];
    }
}
