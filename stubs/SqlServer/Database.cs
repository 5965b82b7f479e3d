// The SQLite side of the SQL Server stand-in: one SQLite file per database, T-SQL translated just
// enough for the statements of MTL_MES.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    class Database : IDisposable
    {
        static readonly Type sConnectionType = Type.GetType(
            "Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);

        DbConnection mConnection;
        string mName;

        public Database(string name)
        {
            Use(name);
        }

        void Use(string name)
        {
            if (name == mName)
                return;
            Dispose();
            mConnection = (DbConnection)Activator.CreateInstance(sConnectionType, "Data Source=" + name + ".sqlite;Default Timeout=10");
            mConnection.Open();
            mName = name;
        }

        public DbDataReader Execute(string sql, Dictionary<string, object> parameters)
        {
            string database;
            sql = Translate(sql, out database);
            if (database != null)
                Use(database);
            DbCommand command = mConnection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                DbParameter p = command.CreateParameter();
                p.ParameterName = parameter.Key;
                p.Value = parameter.Value;
                command.Parameters.Add(p);
            }
            return command.ExecuteReader();
        }

        /// <summary>
        /// Takes off a leading "use [db]" (the database to switch to), turns [quoted] names into
        /// "quoted" ones, 'true'/'false' into 1/0, identity keys into SQLite autoincrement keys and
        /// sysobjects into a view of SQLite's tables. String literals are left as they are.
        /// </summary>
        public static string Translate(string sql, out string database)
        {
            database = null;
            // Only a use at the very start of the text switches database; SQL Server also obeys
            // one later in a batch.
            Match use = Regex.Match(sql, @"^\s*use\s+(\[(?:[^\]]|\]\])*\]|\w+)\s*;?", RegexOptions.IgnoreCase);
            if (use.Success)
            {
                string name = use.Groups[1].Value;
                database = name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
                sql = sql.Substring(use.Length);
            }

            var result = new StringBuilder();
            var code = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[')
                {
                    char close = c == '[' ? ']' : '\'';
                    int end = i + 1;
                    var text = new StringBuilder();
                    while (end < sql.Length && (sql[end] != close || (end + 1 < sql.Length && sql[end + 1] == close)))
                    {
                        text.Append(sql[end]);
                        end += sql[end] == close ? 2 : 1;
                    }
                    string value = text.ToString();
                    result.Append(TranslateCode(code.ToString()));
                    code.Clear();
                    if (c == '[')
                        result.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
                    else if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        result.Append(value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
                    else
                        result.Append('\'').Append(value.Replace("'", "''")).Append('\'');
                    i = end;
                }
                else
                {
                    code.Append(c);
                }
            }
            return result.Append(TranslateCode(code.ToString())).ToString();
        }

        static string TranslateCode(string code)
        {
            // The seed and step are dropped: SQLite numbers from 1 by 1, while SQL Server starts
            // at the given seed and steps by the given increment.
            code = Regex.Replace(code, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            // Lists only user tables, each as type 'U'; SQL Server's sysobjects also holds views,
            // procedures and system objects.
            return Regex.Replace(code, @"\bsysobjects\b",
                "(select name, 'U' as xtype from sqlite_master where type = 'table' and name not like 'sqlite%')", RegexOptions.IgnoreCase);
        }

        public void Dispose()
        {
            if (mConnection != null)
                mConnection.Dispose();
            mConnection = null;
            mName = null;
        }
    }
}
