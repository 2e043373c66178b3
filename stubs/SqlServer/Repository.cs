// Stands in for SQL Server (the repository's database server, which cannot be had here): the
// repository database, kept in the data file, and the SELECTs that are run on it.
//
// <Repository database="PBRepository" login="pbuser" password="Secret1!">
//   <Table name="requests">
//     <Row request_guid="GUID" request_type="0" request_data="BASE64" />
//   </Table>
//   <Table name="request_executions">
//     <Row request_execution_guid="GUID" request_type="1" request_data="BASE64" />
//   </Table>
//   <Table name="operations">
//     <Row operation_guid="GUID" request_execution_guid="GUID" operation_data="BASE64" />
//   </Table>
// </Repository>
//
// A row attribute that is absent is NULL. *_guid columns are uniqueidentifier, *_type int and
// *_data image. An update rewrites the file in the same layout (and with a byte order mark only if
// it had one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Stubs.SqlServer
{
    /// <summary>
    /// An error that the server reports to the client (an ERROR token) with SQL Server's number.
    /// </summary>
    public class ServerError : Exception
    {
        public int Number { get; private set; }
        public byte Class { get; private set; }

        public ServerError(int number, byte errorClass, string message) : base(message)
        {
            Number = number;
            Class = errorClass;
        }

        public static ServerError Unsupported(string statement)
        {
            return new ServerError(50000, 16, "The SQL Server stand-in does not answer this statement: " + statement);
        }
    }

    /// <summary>
    /// A column of a result set: its name, the table it comes from and its type.
    /// </summary>
    public class Column
    {
        public string Name;
        public string Table;
        public Type Type;
    }

    public class Repository
    {
        /// <summary>
        /// The columns of each table, in their order.
        /// </summary>
        private static readonly Dictionary<string, string[]> _Tables = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "requests", new[] { "request_guid", "request_type", "request_data" } },
            { "request_executions", new[] { "request_execution_guid", "request_type", "request_data" } },
            { "operations", new[] { "operation_guid", "request_execution_guid", "operation_data" } }
        };

        private const string Source = @"(?<table{0}>\w+)(?:\s+(?!WITH\b|JOIN\b|INNER\b|ON\b)(?<alias{0}>\w+))?(?:\s+WITH\s*\(\s*NOLOCK\s*\))?";

        /// <summary>
        /// The SELECTs answered: columns of one table, or of two tables joined on one column each.
        /// </summary>
        private static readonly Regex _Select = new Regex(
            @"^SELECT\s+(?<columns>[\w.]+(?:\s*,\s*[\w.]+)*)\s+FROM\s+" + String.Format(Source, 1)
            + @"(?:\s+(?:INNER\s+)?JOIN\s+" + String.Format(Source, 2) + @"\s+ON\s+(?<left>[\w.]+)\s*=\s*(?<right>[\w.]+))?\s*;?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly object _Lock = new object();
        private readonly string _Path;
        private readonly XDocument _Document;
        private readonly Encoding _Encoding;

        public string Database { get; private set; }
        public string Login { get; private set; }
        public string Password { get; private set; }

        public Repository(string path)
        {
            _Path = path;
            _Document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            _Encoding = new UTF8Encoding(File.ReadAllBytes(path).Take(3).SequenceEqual(Encoding.UTF8.GetPreamble()));
            Database = (string)_Document.Root.Attribute("database");
            Login = (string)_Document.Root.Attribute("login");
            Password = (string)_Document.Root.Attribute("password");
        }

        /// <summary>
        /// The type of a column, from its name.
        /// </summary>
        public static Type ColumnType(string column)
        {
            return column.EndsWith("_guid") ? typeof(Guid) : column.EndsWith("_type") ? typeof(int) : typeof(byte[]);
        }

        /// <summary>
        /// Runs a SELECT of the answered shape and returns its columns and rows. An inner join
        /// leaves out the rows that have no match (NULL matches nothing).
        /// </summary>
        public List<object[]> Select(string statement, out List<Column> columns)
        {
            Match match = _Select.Match(statement);
            if (!match.Success)
            {
                throw ServerError.Unsupported(statement);
            }
            List<string[]> sources = new List<string[]>();
            for (int i = 1; i <= 2 && match.Groups["table" + i].Success; i++)
            {
                string table = match.Groups["table" + i].Value;
                sources.Add(new[] { table, match.Groups["alias" + i].Success ? match.Groups["alias" + i].Value : table });
            }
            List<int[]> selected = match.Groups["columns"].Value.Split(',').Select(c => Resolve(sources, c.Trim())).ToList();
            columns = selected.Select(s => new Column { Name = _Tables[sources[s[0]][0]][s[1]], Table = sources[s[0]][0] }).ToList();
            columns.ForEach(c => c.Type = ColumnType(c.Name));
            int[] left = sources.Count > 1 ? Resolve(sources, match.Groups["left"].Value) : null;
            int[] right = sources.Count > 1 ? Resolve(sources, match.Groups["right"].Value) : null;

            List<object[]> rows = new List<object[]>();
            lock (_Lock)
            {
                List<object[]> others = sources.Count > 1 ? Rows(sources[1][0]) : new List<object[]> { null };
                foreach (object[] first in Rows(sources[0][0]))
                {
                    foreach (object[][] pair in others.Select(other => new[] { first, other }))
                    {
                        if (left == null || (pair[left[0]][left[1]] != null && pair[left[0]][left[1]].Equals(pair[right[0]][right[1]])))
                        {
                            rows.Add(selected.Select(c => pair[c[0]][c[1]]).ToArray());
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Sets the column of the rows whose key column equals the key, writes the data file back
        /// and returns the number of rows updated.
        /// </summary>
        public int Update(string table, string column, object value, string keyColumn, object key)
        {
            string name = _Tables[table].First(c => c.Equals(column, StringComparison.OrdinalIgnoreCase));
            string keyName = _Tables[table].First(c => c.Equals(keyColumn, StringComparison.OrdinalIgnoreCase));
            lock (_Lock)
            {
                List<XElement> rows = RowElements(table).Where(r => key != null && key.Equals(Parse(keyName, (string)r.Attribute(keyName)))).ToList();
                rows.ForEach(r => r.SetAttributeValue(name, value is byte[] ? Convert.ToBase64String((byte[])value) : value));
                if (rows.Count > 0)
                {
                    using (XmlWriter writer = XmlWriter.Create(_Path, new XmlWriterSettings { Encoding = _Encoding }))
                    {
                        _Document.Save(writer);
                    }
                }
                return rows.Count;
            }
        }

        /// <summary>
        /// Finds a column named as NAME or ALIAS.NAME among the sources ({table, alias}) and
        /// returns {source, column}.
        /// </summary>
        private static int[] Resolve(List<string[]> sources, string name)
        {
            string[] parts = name.Split('.');
            List<int> found = Enumerable.Range(0, sources.Count)
                .Where(s => parts.Length == 1 || sources[s][1].Equals(parts[0], StringComparison.OrdinalIgnoreCase)).ToList();
            string column = parts[parts.Length - 1];
            found = found.Where(s => _Tables[sources[s][0]].Contains(column, StringComparer.OrdinalIgnoreCase)).ToList();
            return new[] { found[0], Array.FindIndex(_Tables[sources[found[0]][0]], c => c.Equals(column, StringComparison.OrdinalIgnoreCase)) };
        }

        private IEnumerable<XElement> RowElements(string table)
        {
            return _Document.Root.Elements("Table")
                .Where(t => table.Equals((string)t.Attribute("name"), StringComparison.OrdinalIgnoreCase)).Elements("Row");
        }

        /// <summary>
        /// The values of the table's rows in its column order, NULL for an absent attribute.
        /// </summary>
        private List<object[]> Rows(string table)
        {
            return RowElements(table).Select(r => _Tables[table].Select(c => Parse(c, (string)r.Attribute(c))).ToArray()).ToList();
        }

        private static object Parse(string column, string text)
        {
            Type type = ColumnType(column);
            return text == null ? null : type == typeof(Guid) ? Guid.Parse(text)
                : type == typeof(int) ? (object)int.Parse(text) : Convert.FromBase64String(text);
        }
    }
}
