// Stand-in for the Access engine: the System.Data.OleDb types that DatabaseClass uses, handing on
// to SQLite through Debian's Mono.Data.Sqlite, because Mono has no OleDb and no Access engine.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Unlike System.Data.OleDb's connection, this one is not IDisposable and has no Close.
    /// </summary>
    public class OleDbConnection
    {
        internal SqliteConnection m_sqlite;

        public string ConnectionString { get; set; }

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(DateValueFunction));
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(this);
        }

        /// <summary>
        /// Opens the file named by Data Source; a missing file is made from the .sql file of the
        /// same name beside it.
        /// </summary>
        public void Open()
        {
            string file = "";
            // Only Data Source is read, with backslashes turned into the platform separator.
            // Provider and all other keys are ignored, whereas the real OleDbConnection hands the
            // whole string to the named provider.
            foreach (string part in ConnectionString.Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    file = pair[1].Trim().Replace('\\', Path.DirectorySeparatorChar);
            }
            bool create = !File.Exists(file);
            m_sqlite = new SqliteConnection("Data Source=" + file + ";Version=3");
            m_sqlite.Open();
            if (create)
                using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(Path.ChangeExtension(file, ".sql")), m_sqlite))
                    cmd.ExecuteNonQuery();
        }
    }

    public class OleDbCommand
    {
        private OleDbConnection m_conn;

        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        internal OleDbCommand(OleDbConnection conn)
        {
            m_conn = conn;
            Parameters = new OleDbParameterCollection();
        }

        private SqliteCommand build()
        {
            SqliteCommand cmd = new SqliteCommand(CommandText, m_conn.m_sqlite);
            // Each parameter goes to SQLite under its name; System.Data.OleDb ignores parameter
            // names and binds by position.
            foreach (KeyValuePair<string, object> p in Parameters.m_list)
                cmd.Parameters.AddWithValue(p.Key, p.Value);
            return cmd;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(build().ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = build())
                return cmd.ExecuteNonQuery();
        }
    }

    public class OleDbParameterCollection
    {
        internal List<KeyValuePair<string, object>> m_list = new List<KeyValuePair<string, object>>();

        public void Clear()
        {
            m_list.Clear();
        }

        public void AddWithValue(string name, object value)
        {
            m_list.Add(new KeyValuePair<string, object>(name, value));
        }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader m_reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public bool HasRows { get { return m_reader.HasRows; } }
        public bool Read() { return m_reader.Read(); }
        public string GetString(int i) { return m_reader.GetString(i); }
        public DateTime GetDateTime(int i) { return m_reader.GetDateTime(i); }
        public void Close() { m_reader.Close(); }
    }

    /// <summary>
    /// Access's DateValue: the date part of a date, or of a date written as text.
    /// </summary>
    [SqliteFunction(Name = "DateValue", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class DateValueFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return DateTime.Parse(Convert.ToString(args[0]), CultureInfo.CurrentCulture).Date;
        }
    }
}
