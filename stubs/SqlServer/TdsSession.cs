// Stands in for SQL Server (the repository's database server, which cannot be had here): one
// client connection, spoken in the tabular data stream protocol (TDS 7.4) as far as
// System.Data.SqlClient needs: pre-login without encryption, a login with SQL authentication,
// SQL batches (CREATE PROCEDURE #name, the SELECTs of Repository) and calls (RPC) of the
// connection's temporary procedures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.SqlServer
{
    public class TdsSession
    {
        private const int PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04;

        private static int _LastSpid = 50;

        private readonly TcpClient _Client;
        private readonly Stream _Stream;
        private readonly Repository _Repository;
        private readonly Dictionary<string, Procedure> _Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly int _Spid = Interlocked.Increment(ref _LastSpid);
        private int _PacketSize = 4096;
        private bool _LoggedIn;

        public TdsSession(TcpClient client, Repository repository)
        {
            _Client = client;
            _Stream = client.GetStream();
            _Repository = repository;
        }

        /// <summary>
        /// Answers the client's messages until it closes the connection or a login fails. A
        /// message that asks to reset the connection (as a pooled connection does when reused)
        /// drops the temporary procedures first.
        /// </summary>
        public void Run()
        {
            try
            {
                int type;
                bool reset;
                byte[] message;
                while ((message = Receive(out type, out reset)) != null)
                {
                    if (reset)
                    {
                        _Procedures.Clear();
                    }
                    if (type == PreLogin && !_LoggedIn)
                    {
                        // VERSION 11.0.3128, ENCRYPTION not supported, INSTOPT accepted, MARS off.
                        Send(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0x0C, 0x38, 0, 0, 2, 0, 0 });
                    }
                    else if (type == Login7 && !_LoggedIn)
                    {
                        _LoggedIn = Login(message);
                        if (!_LoggedIn)
                        {
                            break;
                        }
                    }
                    else if ((type == SqlBatch || type == Rpc) && _LoggedIn)
                    {
                        Send(Execute(type, message));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _Client.Close();
            }
        }

        /// <summary>
        /// LOGIN7: checks the login, its password and the database against the data file and
        /// answers LOGINACK, or SQL Server's login-failed errors.
        /// </summary>
        private bool Login(byte[] message)
        {
            Func<int, byte[]> field = at => message.Skip(BitConverter.ToUInt16(message, at)).Take(BitConverter.ToUInt16(message, at + 2) * 2).ToArray();
            // The client swaps the nibbles of each byte of the password and XORs it with 0xA5.
            string password = Encoding.Unicode.GetString(field(44).Select(b => (byte)(((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4))).ToArray());
            string user = Encoding.Unicode.GetString(field(40)), database = Encoding.Unicode.GetString(field(68));
            database = database == "" ? _Repository.Database : database;

            TokenWriter writer = new TokenWriter();
            ServerError loginFailed = new ServerError(18456, 14, String.Format("Login failed for user '{0}'.", user));
            bool accepted = user.Equals(_Repository.Login, StringComparison.OrdinalIgnoreCase) && password == _Repository.Password;
            if (accepted && !database.Equals(_Repository.Database, StringComparison.OrdinalIgnoreCase))
            {
                writer.Error(new ServerError(4060, 11, String.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database)));
                accepted = false;
            }
            if (!accepted)
            {
                writer.Error(loginFailed);
                writer.Done(0xFD, 0x02, 0, 0);
                Send(writer.ToArray());
                return false;
            }
            int packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(message, 8)));
            writer.EnvChange(1, _Repository.Database, "master");
            writer.Token(0xE3, t => t.Bytes(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));   // collation Latin1_General_CI_AS
            writer.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0, 0, 4 });
                t.BVarChar("SQL Server stand-in");
                t.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
            });
            writer.EnvChange(4, packetSize.ToString(), _PacketSize.ToString());
            writer.Done(0xFD, 0, 0, 0);
            Send(writer.ToArray());
            _PacketSize = packetSize;
            return true;
        }

        /// <summary>
        /// Runs a SQL batch or an RPC request and returns the tokens that answer it: an error
        /// token for anything that is not answered.
        /// </summary>
        private byte[] Execute(int type, byte[] message)
        {
            TokenWriter writer = new TokenWriter();
            int start = BitConverter.ToInt32(message, 0);   // skips ALL_HEADERS
            try
            {
                if (type == Rpc)
                {
                    Call(new BinaryReader(new MemoryStream(message, start, message.Length - start)), writer);
                    return writer.ToArray();
                }
                string statement = Encoding.Unicode.GetString(message, start, message.Length - start).Trim();
                if (Regex.IsMatch(statement, @"^CREATE\s+PROC", RegexOptions.IgnoreCase))
                {
                    Procedure procedure = Procedure.Parse(statement);
                    _Procedures.Add(procedure.Name, procedure);
                    writer.Done(0xFD, 0, 0, 0);
                    return writer.ToArray();
                }
                List<Column> columns;
                List<object[]> rows = _Repository.Select(statement, out columns);
                writer.ColumnMetadata(columns);
                rows.ForEach(writer.Row);
                writer.Done(0xFD, 0x10, 0xC1, rows.Count);
            }
            catch (Exception e)
            {
                writer.Error(e as ServerError ?? new ServerError(50000, 16, e.Message));
                writer.Done(type == Rpc ? 0xFE : 0xFD, 0x02, 0, 0);
            }
            return writer.ToArray();
        }

        /// <summary>
        /// RPC: the procedure's name, options and parameters (name, status, type, value), where a
        /// parameter is uniqueidentifier or varbinary (up to 8000 bytes, or max in chunks).
        /// </summary>
        private void Call(BinaryReader reader, TokenWriter writer)
        {
            int nameLength = reader.ReadUInt16();
            if (nameLength == 0xFFFF)
            {
                throw ServerError.Unsupported("the system procedure with id " + reader.ReadUInt16());
            }
            string name = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            List<KeyValuePair<string, object>> arguments = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string parameter = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                int dataType = reader.ReadByte();
                object value;
                if (dataType == 0x24)
                {
                    reader.ReadByte();
                    int length = reader.ReadByte();
                    value = length == 0 ? (object)null : new Guid(reader.ReadBytes(length));
                }
                else if (dataType == 0xA5 && reader.ReadUInt16() == 0xFFFF)
                {
                    ulong length = reader.ReadUInt64();
                    MemoryStream data = new MemoryStream();
                    for (int chunk; length != ulong.MaxValue && (chunk = reader.ReadInt32()) != 0; )
                    {
                        data.Write(reader.ReadBytes(chunk), 0, chunk);
                    }
                    value = length == ulong.MaxValue ? null : data.ToArray();
                }
                else if (dataType == 0xA5)
                {
                    int length = reader.ReadUInt16();
                    value = length == 0xFFFF ? null : reader.ReadBytes(length);
                }
                else
                {
                    throw ServerError.Unsupported(String.Format("{0} with a parameter of TDS type 0x{1:X2}", name, dataType));
                }
                arguments.Add(new KeyValuePair<string, object>(parameter, value));
            }
            int rows = _Procedures[name].Call(_Repository, arguments);
            writer.Done(0xFF, 0x11, 0xC5, rows);
            writer.Byte(0x79);
            writer.Int(0);
            writer.Done(0xFE, 0, 0xE0, 0);
        }

        /// <summary>
        /// Reads one message, whose packets each have an 8-byte header (type, status, length
        /// big-endian, ...); the last has status bit 0x01. Null when the client has gone.
        /// </summary>
        private byte[] Receive(out int type, out bool reset)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            reset = false;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                reset |= (header[1] & 0x18) != 0;
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(data))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = _Stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the tokens as one reply message, in packets of the agreed size.
        /// </summary>
        private void Send(byte[] tokens)
        {
            int offset = 0, packetId = 1;
            do
            {
                int length = Math.Min(_PacketSize - 8, tokens.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + length == tokens.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(_Spid >> 8);
                packet[5] = (byte)_Spid;
                packet[6] = (byte)packetId++;
                Buffer.BlockCopy(tokens, offset, packet, 8, length);
                _Stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < tokens.Length);
        }
    }
}
