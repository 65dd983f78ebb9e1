// Stand-in for SqlSugar (not served by NuGet here): the client, code-first table creation, queries,
// inserts and updates that PrilaNia calls, run on SQLite through Microsoft.Data.Sqlite. Every value
// reaches SQL as a parameter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    public class SqlSugarClient
    {
        static SqlSugarClient()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        readonly string mConnectionString;

        /// <summary>
        /// This stub ignores DbType, IsAutoCloseConnection and InitKeyType. It always uses SQLite
        /// and opens a new connection for each call, whereas SqlSugar picks its database provider
        /// from DbType.
        /// </summary>
        public SqlSugarClient(ConnectionConfig config)
        {
            mConnectionString = ToSqliteConnectionString(config.ConnectionString);
            CodeFirst = new CodeFirstProvider(this);
        }

        /// <summary>
        /// Keeps only the Data Source of an ADO-style string such as "Data Source = x.db; Version=3;",
        /// since Microsoft.Data.Sqlite rejects the other keywords.
        /// </summary>
        static string ToSqliteConnectionString(string text)
        {
            var builder = new SqliteConnectionStringBuilder();
            foreach (string part in (text ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    builder.DataSource = part.Substring(eq + 1).Trim();
                }
            }
            return builder.ToString();
        }

        public CodeFirstProvider CodeFirst { get; }

        public Queryable<T> Queryable<T>() where T : class, new() => new Queryable<T>(this);

        public Insertable<T> Insertable<T>(T row) where T : class, new() => new Insertable<T>(this, new List<T> { row });

        public Insertable<T> Insertable<T>(List<T> rows) where T : class, new() => new Insertable<T>(this, rows);

        public Updateable<T> Updateable<T>(T row) where T : class, new() => new Updateable<T>(this, new List<T> { row });

        public Updateable<T> Updateable<T>(List<T> rows) where T : class, new() => new Updateable<T>(this, rows);

        internal SqliteConnection Open()
        {
            var conn = new SqliteConnection(mConnectionString);
            conn.Open();
            return conn;
        }

        internal static SqliteCommand Command(SqliteConnection conn, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var p in parameters)
            {
                cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>Runs one statement per parameter set in a single transaction; returns the rows changed.</summary>
        internal int Execute(IEnumerable<(string Sql, List<KeyValuePair<string, object>> Parameters)> statements)
        {
            int count = 0;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var s in statements)
                {
                    using (var cmd = Command(conn, s.Sql, s.Parameters))
                    {
                        cmd.Transaction = tx;
                        count += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            return count;
        }
    }

    public class CodeFirstProvider
    {
        readonly SqlSugarClient mDb;

        internal CodeFirstProvider(SqlSugarClient db)
        {
            mDb = db;
        }

        /// <summary>Creates each table that does not exist yet from its model's attributes.</summary>
        public void InitTables(params Type[] types)
        {
            // Here an existing table is left as it is, so columns later added to a model are not
            // created. SqlSugar's InitTables also adds missing columns to a table that already
            // exists.
            mDb.Execute(types.Select(t => (TableInfo.Of(t).CreateSql(), new List<KeyValuePair<string, object>>())));
        }
    }

    public class Queryable<T> where T : class, new()
    {
        readonly SqlSugarClient mDb;
        readonly TableInfo mTable = TableInfo.Of(typeof(T));
        readonly List<string> mWhere = new List<string>();
        readonly List<KeyValuePair<string, object>> mParameters = new List<KeyValuePair<string, object>>();

        internal Queryable(SqlSugarClient db)
        {
            mDb = db;
        }

        /// <summary>
        /// Only == comparisons and list.Contains calls are translated in this stub. SqlSugar
        /// translates a far wider range of operators and methods.
        /// </summary>
        public Queryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            mWhere.Add(new WhereTranslator(mParameters).Translate(predicate.Body));
            return this;
        }

        /// <summary>A SQL condition with @name placeholders, filled from the properties of an object.</summary>
        public Queryable<T> Where(string sql, object parameters)
        {
            mWhere.Add(sql);
            if (parameters != null)
            {
                foreach (var p in parameters.GetType().GetProperties())
                {
                    mParameters.Add(new KeyValuePair<string, object>("@" + p.Name, p.GetValue(parameters)));
                }
            }
            return this;
        }

        public T First() => Select(1).FirstOrDefault();

        public List<T> ToList() => Select(0);

        public Dictionary<string, object> ToDictionary(Func<T, object> key, Func<T, object> value)
        {
            var result = new Dictionary<string, object>();
            foreach (T row in ToList())
            {
                result[key(row).ToString()] = value(row);
            }
            return result;
        }

        List<T> Select(int limit)
        {
            string sql = "SELECT * FROM " + TableInfo.Quote(mTable.Name);
            if (mWhere.Count > 0) sql += " WHERE " + string.Join(" AND ", mWhere.Select(w => "(" + w + ")"));
            if (limit > 0) sql += " LIMIT " + limit;
            var rows = new List<T>();
            using (var conn = mDb.Open())
            using (var cmd = SqlSugarClient.Command(conn, sql, mParameters))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    T row = new T();
                    foreach (var column in mTable.Columns)
                    {
                        int i = reader.GetOrdinal(column.Name);
                        if (reader.IsDBNull(i)) continue;
                        column.Property.SetValue(row, Convert.ChangeType(reader.GetValue(i), column.Property.PropertyType));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }

    /// <summary>Runs one statement for each row, with the row's column values as its parameters.</summary>
    public abstract class RowCommand<T> where T : class, new()
    {
        readonly SqlSugarClient mDb;
        readonly List<T> mRows;

        internal RowCommand(SqlSugarClient db, List<T> rows)
        {
            mDb = db;
            mRows = rows;
        }

        internal int Execute(string sql, List<ColumnInfo> columns)
        {
            return mDb.Execute(mRows.Select(row => (sql, columns
                .Select(c => new KeyValuePair<string, object>("@" + c.Name, c.Property.GetValue(row))).ToList())));
        }
    }

    public class Insertable<T> : RowCommand<T> where T : class, new()
    {
        internal Insertable(SqlSugarClient db, List<T> rows) : base(db, rows)
        {
        }

        /// <summary>Inserts every row; identity columns are left to SQLite.</summary>
        public int ExecuteCommand()
        {
            TableInfo table = TableInfo.Of(typeof(T));
            var columns = table.Columns.Where(c => !c.IsIdentity).ToList();
            string sql = "INSERT INTO " + TableInfo.Quote(table.Name)
                + " (" + string.Join(", ", columns.Select(c => TableInfo.Quote(c.Name))) + ")"
                + " VALUES (" + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")";
            return Execute(sql, columns);
        }
    }

    public class Updateable<T> : RowCommand<T> where T : class, new()
    {
        internal Updateable(SqlSugarClient db, List<T> rows) : base(db, rows)
        {
        }

        /// <summary>Updates each row's other columns by its primary key; rows not in the table change nothing.</summary>
        public int ExecuteCommand()
        {
            TableInfo table = TableInfo.Of(typeof(T));
            ColumnInfo key = table.PrimaryKey;
            var columns = table.Columns.Where(c => !c.IsPrimaryKey).ToList();
            string sql = "UPDATE " + TableInfo.Quote(table.Name)
                + " SET " + string.Join(", ", columns.Select(c => TableInfo.Quote(c.Name) + " = @" + c.Name))
                + " WHERE " + TableInfo.Quote(key.Name) + " = @" + key.Name;
            return Execute(sql, table.Columns);
        }
    }
}
