// Stands in for SQL Server (the repository's database server, which cannot be had here): a
// temporary procedure (#name) that updates one column of the rows found by a key column, kept by
// the connection that created it.
using System;
using System.Collections.Generic;
using System.Linq;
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

        private static readonly Regex _Parameter = new Regex(@"^(?<name>@\w+)\s+(?<type>\w+)(?:\s*\(\s*(?:\d+|max)\s*\))?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The parameter types understood, by SQL Server's names.
        /// </summary>
        private static readonly Dictionary<string, Type> _Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "uniqueidentifier", typeof(Guid) }, { "int", typeof(int) }, { "image", typeof(byte[]) }, { "varbinary", typeof(byte[]) }
        };

        private readonly List<KeyValuePair<string, Type>> _Parameters = new List<KeyValuePair<string, Type>>();
        private Match _Match;

        public string Name { get; private set; }

        /// <summary>
        /// Parses a definition of the shape above; SQL Server's error for what it does not hold.
        /// </summary>
        public static Procedure Parse(string statement)
        {
            Procedure procedure = new Procedure { _Match = _Definition.Match(statement) };
            if (!procedure._Match.Success)
            {
                throw ServerError.Unsupported(statement);
            }
            procedure.Name = procedure._Match.Groups["name"].Value;
            foreach (string text in procedure._Match.Groups["parameters"].Value.Split(',').Select(p => p.Trim()))
            {
                Match parameter = _Parameter.Match(text);
                if (!parameter.Success || !_Types.ContainsKey(parameter.Groups["type"].Value))
                {
                    throw new ServerError(2715, 16, String.Format("Column, parameter, or variable #{0}: Cannot find data type {1}.",
                        procedure._Parameters.Count + 1, parameter.Success ? parameter.Groups["type"].Value : text));
                }
                procedure._Parameters.Add(new KeyValuePair<string, Type>(parameter.Groups["name"].Value, _Types[parameter.Groups["type"].Value]));
            }
            procedure.CheckAssignment("column", "value");
            procedure.CheckAssignment("key", "keyValue");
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
                Type type = ParameterType(argument.Key);
                if (type == null)
                {
                    throw new ServerError(8145, 16, String.Format("{0} is not a parameter for procedure {1}.", argument.Key, Name));
                }
                if (argument.Value != null && argument.Value.GetType() != type)
                {
                    throw Clash(argument.Value.GetType(), type);
                }
                values[argument.Key] = argument.Value;
            }
            foreach (KeyValuePair<string, Type> parameter in _Parameters.Where(p => !values.ContainsKey(p.Key)))
            {
                throw new ServerError(201, 16, String.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", Name, parameter.Key));
            }
            return repository.Update(_Match.Groups["table"].Value, _Match.Groups["column"].Value, values[_Match.Groups["value"].Value],
                _Match.Groups["key"].Value, values[_Match.Groups["keyValue"].Value]);
        }

        /// <summary>
        /// Checks "column = @parameter": the column exists and the parameter is declared with its type.
        /// </summary>
        private void CheckAssignment(string columnGroup, string parameterGroup)
        {
            string column = _Match.Groups[columnGroup].Value, parameter = _Match.Groups[parameterGroup].Value;
            Repository.CheckColumn(_Match.Groups["table"].Value, column);
            Type type = ParameterType(parameter);
            if (type == null)
            {
                throw new ServerError(137, 15, String.Format("Must declare the scalar variable \"{0}\".", parameter));
            }
            if (type != Repository.ColumnType(column))
            {
                throw Clash(type, Repository.ColumnType(column));
            }
        }

        private Type ParameterType(string name)
        {
            return _Parameters.Where(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
        }

        private static ServerError Clash(Type from, Type to)
        {
            Func<Type, string> name = t => _Types.First(p => p.Value == t).Key;
            return new ServerError(206, 16, String.Format("Operand type clash: {0} is incompatible with {1}", name(from), name(to)));
        }
    }
}
