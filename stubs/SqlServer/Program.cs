// Stand-in for a local SQL Server Express instance, which can't be had here. It serves TDS on
// 127.0.0.1:1433 and answers the SQL Server Resolution Protocol on UDP 127.0.0.1:1434 with that
// port for any instance name. Each database is a SQLite file in DATA_DIR, and master holds
// sysdatabases(name, filename, status). Sign-in is not rebuilt: a SQL login or Windows sign-in
// (SPNEGO/NTLM) is accepted without checking. Only the SQL that the project sends is run, rewritten
// into SQLite (Session.cs).
// Start: dotnet SqlServer.dll DATA_DIR [SCRIPT.sql ...]; each script runs as one batch on master.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            Catalog.Init(args[0]);
            foreach (string script in args.Skip(1))
            {
                new Session("master").Execute(File.ReadAllText(script), null, new Tokens());
            }
            new Thread(Browser) { IsBackground = true }.Start();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:1433");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// SQL Server Resolution Protocol: a unicast instance query (0x04) gets the TCP port.
        /// </summary>
        static void Browser()
        {
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            while (true)
            {
                IPEndPoint from = null;
                byte[] query = udp.Receive(ref from);
                if (query.Length < 2 || query[0] != 0x04)
                {
                    continue;
                }
                string instance = Encoding.ASCII.GetString(query, 1, query.Length - 1).TrimEnd('\0');
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance
                    + ";IsClustered;No;Version;15.0.2000.5;tcp;1433;;");
                udp.Send(new byte[] { 0x05, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray(), from);
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    new Connection(client.GetStream()).Run();
                }
                catch (IOException)
                {
                    // The client went away.
                }
                catch (Exception ex)
                {
                    // What the stand-in can't read ends this connection, not the server.
                    Console.Error.WriteLine(ex);
                }
            }
        }
    }

    /// <summary>
    /// One client connection: PRELOGIN, LOGIN7 (with the SSPI round for Windows sign-in), then
    /// SQL batches and sp_executesql calls until the client closes.
    /// </summary>
    class Connection
    {
        readonly Stream stream;

        public Connection(Stream stream)
        {
            this.stream = stream;
        }

        public void Run()
        {
            Read(out _);
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS.
            byte[][] options = { new byte[] { 15, 0, 7, 208, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream prelogin = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                prelogin.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            prelogin.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                prelogin.Write(option);
            }
            Send(prelogin.ToArray());

            Read(out byte[] login);
            string database = Encoding.Unicode.GetString(login, U16(login, 68), U16(login, 70) * 2);
            if (database.Length == 0)
            {
                database = "master";
            }
            int sspiLength = U16(login, 80);
            if (sspiLength > 0)
            {
                Tokens challenge = new Tokens();
                challenge.Sized(0xED, () => challenge.W.Write(Challenge(login.AsSpan(U16(login, 78), sspiLength))));
                Send(challenge.Stream.ToArray());
                // The NTLM AUTHENTICATE message is taken unchecked.
                Read(out _);
            }

            Tokens reply = new Tokens();
            if (Catalog.FileOf(database, false) == null)
            {
                reply.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                reply.Done(2, 0);
                Send(reply.Finish());
                return;
            }
            reply.Sized(0xAD, () =>
            {
                reply.W.Write((byte)1);
                reply.W.Write(new byte[] { 0x74, 0, 0, 4 });
                reply.BVarChar("Microsoft SQL Server");
                reply.W.Write(new byte[] { 15, 0, 7, 208 });
            });
            reply.Sized(0xE3, () => { reply.W.Write((byte)1); reply.BVarChar(database); reply.BVarChar("master"); });
            reply.Sized(0xE3, () => { reply.W.Write((byte)7); reply.W.Write((byte)5); reply.W.Write(Tokens.Collation); reply.W.Write((byte)0); });
            reply.Sized(0xE3, () => { reply.W.Write((byte)4); reply.BVarChar("4096"); reply.BVarChar("4096"); });
            reply.Done(0, 0);
            Send(reply.Finish());

            Session session = new Session(database);
            while (true)
            {
                byte type = Read(out byte[] body);
                if (type != 0x01 && type != 0x03)
                {
                    continue;
                }
                // ALL_HEADERS comes first, its total length in its first 4 bytes.
                int at = BitConverter.ToInt32(body, 0);
                Tokens result = new Tokens();
                try
                {
                    if (type == 0x01)
                    {
                        session.Execute(Encoding.Unicode.GetString(body, at, body.Length - at), null, result);
                    }
                    else
                    {
                        List<KeyValuePair<string, object>> values = Rpc(body, at);
                        // sp_executesql: @stmt, @params, then the named values.
                        session.Execute((string)values[0].Value, values.Skip(2), result);
                    }
                }
                catch (Exception ex)
                {
                    result.Error(ex is SqlError error ? error.Number : 50000, 16, ex.Message);
                    result.Done(2, 0);
                }
                Send(result.Finish());
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets; the last has status bit 0x01.
        /// </summary>
        byte Read(out byte[] body)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            body = message.ToArray();
            return header[0];
        }

        /// <summary>
        /// Sends a tabular result (packet type 0x04) in packets of at most 4096 bytes.
        /// </summary>
        void Send(byte[] body)
        {
            int at = 0;
            do
            {
                int length = Math.Min(4088, body.Length - at);
                bool last = at + length == body.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(body, at, length);
                at += length;
            }
            while (at < body.Length);
        }

        static int U16(byte[] data, int at)
        {
            return data[at] | data[at + 1] << 8;
        }

        /// <summary>
        /// The RPC parameters as name and value; the stand-in takes NVARCHAR values only.
        /// </summary>
        static List<KeyValuePair<string, object>> Rpc(byte[] body, int at)
        {
            int nameLength = U16(body, at);
            // A procedure id (0xFFFF then 2 bytes) or a name, then 2 bytes of option flags.
            at += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (at < body.Length)
            {
                string name = Encoding.Unicode.GetString(body, at + 1, body[at] * 2);
                at += 1 + body[at] * 2 + 1;
                if (body[at] != 0xE7 || U16(body, at + 1) == 0xFFFF)
                {
                    throw new SqlError(8016, "The stand-in takes parameters as NVARCHAR(4000) only.");
                }
                // Type, max length, collation, then the value's byte length.
                int length = U16(body, at + 8);
                at += 10;
                values.Add(new KeyValuePair<string, object>(name.TrimStart('@'), length == 0xFFFF ? null : Encoding.Unicode.GetString(body, at, length)));
                at += length == 0xFFFF ? 0 : length;
            }
            return values;
        }

        /// <summary>
        /// A SPNEGO NegTokenResp holding an NTLM CHALLENGE for the client's NTLM NEGOTIATE.
        /// </summary>
        static byte[] Challenge(ReadOnlySpan<byte> sspi)
        {
            int ntlm = sspi.IndexOf("NTLMSSP\0"u8);
            uint flags = (BitConverter.ToUInt32(sspi.Slice(ntlm + 12, 4)) | 0x800000 | 0x10000) & ~2u;
            byte[] domain = Encoding.Unicode.GetBytes("WORKGROUP");
            MemoryStream info = new MemoryStream();
            BinaryWriter infoWriter = new BinaryWriter(info);
            foreach ((ushort id, byte[] value) in new[] { ((ushort)2, domain), ((ushort)1, Encoding.Unicode.GetBytes(Environment.MachineName)),
                ((ushort)7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc())), ((ushort)0, new byte[0]) })
            {
                infoWriter.Write(id);
                infoWriter.Write((ushort)value.Length);
                infoWriter.Write(value);
            }
            MemoryStream message = new MemoryStream();
            BinaryWriter w = new BinaryWriter(message);
            w.Write("NTLMSSP\0"u8);
            w.Write(2);
            w.Write((ushort)domain.Length);
            w.Write((ushort)domain.Length);
            w.Write(56);
            w.Write(flags);
            w.Write(RandomNumberGenerator.GetBytes(8));
            w.Write(0L);
            w.Write((ushort)info.Length);
            w.Write((ushort)info.Length);
            w.Write(56 + domain.Length);
            w.Write(new byte[] { 10, 0, 0x61, 0x4A, 0, 0, 0, 15 });
            w.Write(domain);
            w.Write(info.ToArray());
            byte[] ntlmOid = { 0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a };
            return Der(0xA1, Der(0x30, Der(0xA0, Der(0x0A, new byte[] { 1 })).Concat(Der(0xA1, Der(0x06, ntlmOid)))
                .Concat(Der(0xA2, Der(0x04, message.ToArray()))).ToArray()));
        }

        static byte[] Der(byte tag, byte[] content)
        {
            byte[] length = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
                : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }
    }

    /// <summary>
    /// A tabular result being written: tokens in TDS byte order, little-endian.
    /// </summary>
    class Tokens
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xd0, 0x00, 0x34 };
        public readonly MemoryStream Stream = new MemoryStream();
        public readonly BinaryWriter W;
        long lastDone = -1;

        public Tokens()
        {
            W = new BinaryWriter(Stream);
        }

        public void BVarChar(string text)
        {
            W.Write((byte)text.Length);
            W.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Writes a token whose content, as body writes it, follows a 2-byte length.
        /// </summary>
        public void Sized(byte token, Action body)
        {
            W.Write(token);
            long at = Stream.Position;
            W.Write((ushort)0);
            body();
            long end = Stream.Position;
            Stream.Position = at;
            W.Write((ushort)(end - at - 2));
            Stream.Position = end;
        }

        /// <summary>
        /// DONE: status 0x01 more, 0x02 error, 0x10 count valid; every DONE but the last has 0x01.
        /// </summary>
        public void Done(ushort status, long count)
        {
            W.Write((byte)0xFD);
            lastDone = Stream.Position;
            W.Write((ushort)(status | 0x01));
            W.Write((ushort)0);
            W.Write(count);
        }

        public void Error(int number, byte severity, string message)
        {
            Sized(0xAA, () =>
            {
                W.Write(number);
                W.Write((byte)1);
                W.Write(severity);
                W.Write((ushort)message.Length);
                W.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(Environment.MachineName);
                BVarChar("");
                W.Write(1);
            });
        }

        /// <summary>
        /// A result set, every column sent as NVARCHAR(4000).
        /// </summary>
        public void Rows(System.Data.Common.DbDataReader reader)
        {
            W.Write((byte)0x81);
            W.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                W.Write(0);
                W.Write((ushort)0x01);
                W.Write((byte)0xE7);
                W.Write((ushort)8000);
                W.Write(Collation);
                BVarChar(reader.GetName(i));
            }
            long count = 0;
            while (reader.Read())
            {
                count++;
                W.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        W.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                    W.Write((ushort)value.Length);
                    W.Write(value);
                }
            }
            Done(0x10, count);
        }

        public byte[] Finish()
        {
            if (lastDone < 0)
            {
                Done(0, 0);
            }
            Stream.GetBuffer()[lastDone] &= 0xFE;
            return Stream.ToArray();
        }
    }
}
