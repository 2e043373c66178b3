// Stands in for SQL Server (the repository's database server, which cannot be had here): writes
// the tokens of the tabular data stream (TDS 7.4) that the server sends back, little-endian.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Stubs.SqlServer
{
    public class TokenWriter
    {
        private readonly MemoryStream _Buffer = new MemoryStream();

        public void Byte(int value)
        {
            _Buffer.WriteByte((byte)value);
        }

        public void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void Bytes(byte[] value)
        {
            _Buffer.Write(value, 0, value.Length);
        }

        /// <summary>
        /// A string with its length in characters in one byte (B_VARCHAR).
        /// </summary>
        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A string with its length in characters in two bytes (US_VARCHAR).
        /// </summary>
        public void UsVarChar(string value)
        {
            UShort(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A token whose body starts with its length in two bytes.
        /// </summary>
        public void Token(int token, Action<TokenWriter> body)
        {
            TokenWriter inner = new TokenWriter();
            body(inner);
            Byte(token);
            UShort((int)inner._Buffer.Length);
            Bytes(inner.ToArray());
        }

        /// <summary>
        /// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF). Status: 0x01 more, 0x02 error,
        /// 0x10 the row count is valid, 0x20 acknowledges an attention.
        /// </summary>
        public void Done(int token, int status, int command, long rows)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(ServerError error)
        {
            Token(0xAA, t =>
            {
                t.Int(error.Number);
                t.Byte(1);
                t.Byte(error.Class);
                t.UsVarChar(error.Message);
                t.BVarChar(Environment.MachineName);
                t.BVarChar("");
                t.Int(1);
            });
        }

        /// <summary>
        /// ENVCHANGE with a new and an old string value (database 1, packet size 4).
        /// </summary>
        public void EnvChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, t =>
            {
                t.Byte(type);
                t.BVarChar(newValue);
                t.BVarChar(oldValue);
            });
        }

        /// <summary>
        /// COLMETADATA: uniqueidentifier, int or image columns, all nullable.
        /// </summary>
        public void ColumnMetadata(List<Column> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (Column column in columns)
            {
                Int(0);
                UShort(0x0001);
                if (column.Type == typeof(Guid))
                {
                    Byte(0x24);
                    Byte(16);
                }
                else if (column.Type == typeof(int))
                {
                    Byte(0x26);
                    Byte(4);
                }
                else
                {
                    Byte(0x22);
                    Int(int.MaxValue);
                    Byte(1);
                    UsVarChar(column.Table);
                }
                BVarChar(column.Name);
            }
        }

        /// <summary>
        /// ROW: each value with its length; an image value with a text pointer and timestamp first.
        /// </summary>
        public void Row(object[] values)
        {
            Byte(0xD1);
            foreach (object value in values)
            {
                byte[] data = value is Guid ? ((Guid)value).ToByteArray() : value is int ? BitConverter.GetBytes((int)value) : (byte[])value;
                if (data == null)
                {
                    Byte(0);
                }
                else if (value is byte[])
                {
                    Byte(16);
                    Bytes(new byte[16 + 8]);
                    Int(data.Length);
                    Bytes(data);
                }
                else
                {
                    Byte(data.Length);
                    Bytes(data);
                }
            }
        }

        public byte[] ToArray()
        {
            return _Buffer.ToArray();
        }
    }
}
