/*
 * Reads and writes an OLE DB database through one shared connection and one shared command,
 * covering log entries, users, roles and a single-row encrypt table. init must run first, because
 * every other method uses m_cmd and fails with a null reference until then. Each method sets the
 * command's SQL, binds any parameters, and either executes it or reads rows into a caller-supplied
 * list of the small Tlogs, Tlogdt, Tuser, Trole or Tencrypt objects. Because the command is
 * shared, calls must run one at a time, and each reader is closed before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using System.Windows.Forms;

namespace STEM2006
{
    public static class DatabaseClass
    {
        /// <summary>
        /// The one connection that init opens; no method here closes it.
        /// </summary>
        static OleDbConnection m_conn;
        /// <summary>
        /// Created from m_conn and reused by every method, each of which overwrites CommandText, so
        /// two calls must never overlap.
        /// </summary>
        static OleDbCommand m_cmd;

        /// <summary>
        /// A bare file name with no folder part.
        /// </summary>
        public const string DEFAULT_DATABASE = "stem.mdb";

        /// <summary>
        /// connparam must be a complete OLE DB connection string. If Open throws, both fields are
        /// already assigned but the connection stays closed, so later queries fail too.
        /// </summary>
        public static void init(string connparam)
        {
            m_conn = new OleDbConnection();

            m_conn.ConnectionString = connparam;
            m_cmd = m_conn.CreateCommand();
            m_conn.Open();
        }

        public static void getlogList(List<Tlogs> list)
        {
            Tlogs ctr;

            // Reads every log row in table order and appends it to list without clearing what the
            // list already holds.
            string strsql = "select username,loginfo,datetime from logs ";
            m_cmd.CommandText = strsql;
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tlogs();
                // GetString and GetDateTime throw if a column holds NULL, so every selected column
                // must be filled for the loop to finish.
                ctr.username = dr.GetString(0);
                ctr.loginfo = dr.GetString(1);
                ctr.dateTime = dr.GetDateTime(2);

                list.Add(ctr);
            }
            // The reader must be closed before the shared command runs again, because a further
            // command on this connection fails while a reader is open.
            dr.Close();
        }
        public static void getlogdayList(List<Tlogs> list, string dt)
        {
            Tlogs ctr;

            // DateValue drops the time of day on both sides, so a row stamped 14:30 on the given
            // day still matches. datetime is bracketed to use it as a column name in Access SQL.
            string strsql = "select username,loginfo,[datetime] from logs WHERE (((DateValue([datetime]))=DateValue(@dt)))";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            // OLE DB binds parameters by position, not name, so the order of AddWithValue calls
            // must match the order of the placeholders in the SQL.
            m_cmd.Parameters.AddWithValue("@dt", dt);

            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tlogs();
                ctr.username = dr.GetString(0);
                ctr.loginfo = dr.GetString(1);
                ctr.dateTime = dr.GetDateTime(2);

                list.Add(ctr);
            }
            dr.Close();
        }
        public static void getlogdtList(List<Tlogdt> list)
        {
            Tlogdt ctr;

            // Gives one row per calendar day: three entries on the same day yield a single Tlogdt
            // whose time part is midnight.
            string strsql = "select DISTINCT DateValue([datetime]) from logs ";
            m_cmd.CommandText = strsql;
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tlogdt();
                ctr.dateTime = dr.GetDateTime(0);

                list.Add(ctr);
            }
            dr.Close();
        }
        public static void addlog(string nm, string info)
        {
            string strsql;
            // Only username and loginfo are supplied; this statement does not set the datetime
            // column.
            strsql = "insert into logs(username,loginfo) values(@cname,@cinfo)";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@cname", nm);
            m_cmd.Parameters.AddWithValue("@cinfo", info);
            m_cmd.ExecuteNonQuery();

        }
        public static void clearlog()
        {
            string strsql;
            strsql = "delete from logs";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.ExecuteNonQuery();
        }

        public static void adduser(string nm, string pass, string ul, string uc,string utc,string utna)
        {
            string strsql;
            // The six values are added in the same order as the six placeholders, since binding is
            // positional.
            strsql = "insert into users(username,[password],userlevel,usercode,utcode,utname) values(@cname,@pass,@level,@code,@utcode,@utname)";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@cname", nm);
            m_cmd.Parameters.AddWithValue("@pass", pass);
            m_cmd.Parameters.AddWithValue("@level", ul);
            m_cmd.Parameters.AddWithValue("@code", uc);
            m_cmd.Parameters.AddWithValue("@utcode", utc);
            m_cmd.Parameters.AddWithValue("@utname", utna);
            m_cmd.ExecuteNonQuery();

        }
        public static void updateuser(string nm, string pass, string uc, string utc, string utna)
        {
            string strsql;
            // userlevel is not changed here. usercode selects the rows, and its parameter is added
            // last to match its last place in the SQL. If no row has that code, nothing changes
            // and no error is raised.
            strsql = "update users set username=@cname,[password]=@pass,utcode=@utcode,utname=@utname where usercode=@code";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@cname", nm);
            m_cmd.Parameters.AddWithValue("@pass", pass);
            m_cmd.Parameters.AddWithValue("@utcode", utc);
            m_cmd.Parameters.AddWithValue("@utname", utna);
            m_cmd.Parameters.AddWithValue("@code", uc);
            m_cmd.ExecuteNonQuery();

        }
        public static void deleteuser(string uc)
        {
            string strsql;
            // Removes every row with this code. If there is none, it silently does nothing.
            strsql = "delete from users where usercode=@code";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@code", uc);
            m_cmd.ExecuteNonQuery();
        }
        public static void getuserList(List<Tuser> list)
        {
            Tuser ctr;

            string strsql = "select username,[password],userlevel,usercode,utcode,utname from users ";
            m_cmd.CommandText = strsql;
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tuser();
                ctr.username = dr.GetString(0);
                ctr.password = dr.GetString(1);
                ctr.userlevel = dr.GetString(2);
                ctr.usercode = dr.GetString(3);
                ctr.utcode = dr.GetString(4);
                ctr.utname = dr.GetString(5);

                list.Add(ctr);
            }
            dr.Close();
        }
        public static void getusernameList(string username, List<Tuser> list)
        {
            Tuser ctr;

            // Every matching row is appended, so a name shared by several users yields several
            // entries.
            string strsql = "select username,[password],userlevel,usercode,utcode,utname from users where username=@username  ";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@username", username);
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tuser();
                ctr.username = dr.GetString(0);
                ctr.password = dr.GetString(1);
                ctr.userlevel = dr.GetString(2);
                ctr.usercode = dr.GetString(3);
                ctr.utcode = dr.GetString(4);
                ctr.utname = dr.GetString(5);

                list.Add(ctr);
            }
            dr.Close();
        }
        public static Boolean checkusername(string username)
        {
            Boolean boo = false;

            string strsql = "select username,[password],userlevel,usercode,utcode,utname from users where username=@username  ";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@username", username);
            OleDbDataReader dr = m_cmd.ExecuteReader();
            // True as soon as at least one user has this name; the rows themselves are never read.
            boo = dr.HasRows;



            dr.Close();
            return boo;
        }

        public static void getusercodeList(string usercode, List<Tuser> list)
        {
            Tuser ctr;

            string strsql = "select username,[password],userlevel,usercode,utcode,utname from users where usercode=@usercode  ";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@usercode", usercode);
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tuser();
                ctr.username = dr.GetString(0);
                ctr.password = dr.GetString(1);
                ctr.userlevel = dr.GetString(2);
                ctr.usercode = dr.GetString(3);
                ctr.utcode = dr.GetString(4);
                ctr.utname = dr.GetString(5);

                list.Add(ctr);
            }
            dr.Close();
        }
        public static Boolean checkusercode(string usercode)
        {
            Boolean boo = false;

            string strsql = "select username,[password],userlevel,usercode,utcode,utname from users where usercode=@usercode  ";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@usercode", usercode);
            OleDbDataReader dr = m_cmd.ExecuteReader();
            boo = dr.HasRows;
            

  
            dr.Close();
            return boo;
        }


        public static void addrole(Trole ctr)
        {
            string strsql;
            // With no column list, the two values fill the role table's columns in their declared
            // order.
            strsql = "insert into role values(@rname,@notes)";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@rname", ctr.rname);
            m_cmd.Parameters.AddWithValue("@notes", ctr.notes);
            m_cmd.ExecuteNonQuery();

        }

        public static void getroleList(List<Trole> list)
        {
            Trole ctr;

            string strsql = "select rname,notes from role ";
            m_cmd.CommandText = strsql;
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Trole();
                ctr.rname = dr.GetString(0);
                ctr.notes = dr.GetString(1);

                list.Add(ctr);
            }
            dr.Close();
        }

        public static void addencrypt(string sencrypt,string info)
        {
            string strsql;
            // Emptying the table first means that after both statements succeed, the new code and
            // info are its only row.
            strsql = "delete from encrypt";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.ExecuteNonQuery();
            strsql = "insert into encrypt(code,info) values(@code,@info)";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.Parameters.AddWithValue("@code", sencrypt);
            m_cmd.Parameters.AddWithValue("@info", info);
            m_cmd.ExecuteNonQuery();


        }
        public static void getencryptList(List<Tencrypt> list)
        {
            Tencrypt ctr;

            string strsql = "select code,info from encrypt ";
            m_cmd.CommandText = strsql;
            OleDbDataReader dr = m_cmd.ExecuteReader();
            while (dr.Read())
            {
                ctr = new Tencrypt();
                ctr.code = dr.GetString(0);
                ctr.info = dr.GetString(1);

                list.Add(ctr);
            }
            dr.Close();
        }

        public static void clearencrypt(Tencrypt ctr)
        {
            string strsql;
            // Deletes every row regardless of the argument's contents.
            strsql = "delete from encrypt ";
            m_cmd.CommandText = strsql;
            m_cmd.Parameters.Clear();
            m_cmd.ExecuteNonQuery();

        }
        public static string AppDataPath()
        {
            // Appends a Data subfolder to the executable's folder, so a startup folder X yields
            // X\Data.
            return Application.StartupPath + "\\Data" ;
        }
    }
}
