// Stands in for SQL Server (the repository's database server, which cannot be had here): a
// temporary procedure (#name) that updates one column of the rows found by a key column, kept by
// the connection that created it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    public class Procedure
    {
        /// <summary>
        /// CREATE PROCEDURE #name (@p type, ...) AS BEGIN UPDATE table SET col = @p WHERE key = @k END
        /// </summary>
        private static readonly Regex _Definition = new Regex(
            @"^CREATE\s+PROC(?:EDURE)?\s+(?<name>#\w+)\s*\((?<parameters>[^)]*)\)\s+AS\s+BEGIN\s+UPDATE\s+(?<table>\w+)\s+"
            + @"SET\s+(?<column>\w+)\s*=\s*(?<value>@\w+)\s+WHERE\s+(?<key>\w+)\s*=\s*(?<keyValue>@\w+)\s*;?\s*END\s*;?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private Match _Match;

        public string Name { get; private set; }

        /// <summary>
        /// Parses a definition of the shape above; an error for anything else.
        /// </summary>
        public static Procedure Parse(string statement)
        {
            Procedure procedure = new Procedure { _Match = _Definition.Match(statement) };
            if (!procedure._Match.Success)
            {
                throw ServerError.Unsupported(statement);
            }
            procedure.Name = procedure._Match.Groups["name"].Value;
            return procedure;
        }

        /// <summary>
        /// Runs the procedure with the arguments given by name and returns the number of rows updated.
        /// </summary>
        public int Call(Repository repository, List<KeyValuePair<string, object>> arguments)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> argument in arguments)
            {
                values[argument.Key] = argument.Value;
            }
            return repository.Update(_Match.Groups["table"].Value, _Match.Groups["column"].Value, values[_Match.Groups["value"].Value],
                _Match.Groups["key"].Value, values[_Match.Groups["keyValue"].Value]);
        }
    }
}
