/*
 * Wraps one SQLite database file behind select, lookup, insert, update, delete, compact and
 * raw-statement methods that build command text from fixed fragments and caller-supplied strings.
 * Every query method first calls OpenConnection, which opens the connection only when it is not
 * already open and the file exists. Failures are not thrown to callers but turned into return
 * values: null for select and lookup, false for the bool methods and -1 for insert. One connection
 * and one shared command field are reused across all calls, and insert calls lookup to read back
 * its result.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.IO;

namespace QuateLio
{
    public class CyteviaPayDB
    {
        /// <summary>
        /// Replaced with a new connection by OpenConnection each time it is found not open and the
        /// file exists.
        /// </summary>
        SQLiteConnection myConnection;
        /// <summary>
        /// Shared by every method, so each call overwrites the command from the previous one.
        /// </summary>
        SQLiteCommand mySqlCommand;
        SQLiteDataReader mySqlDataReader;
        /// <summary>
        /// Holds a file path, not a full connection string: OpenConnection tests it with
        /// File.Exists and adds a fixed prefix itself.
        /// </summary>
        string _connectionString = StringDecoder.Decode("");

        /// <summary>
        /// The result of OpenConnection is ignored here, so a missing file leaves the connection
        /// closed and each later call tries again.
        /// </summary>
        public CyteviaPayDB(string dbConnectionString)
        {
            _connectionString = dbConnectionString;
            myConnection = new SQLiteConnection();
            OpenConnection();
        }

        /// <summary>
        /// Formats the current local time with a fixed format string.
        /// </summary>
        public string dateNow()
        {
            return DateTime.Now.ToString(StringDecoder.Decode(""));
        }

        internal bool OpenConnection()
        {
            // An already open connection returns true at once without checking the file again.
            if (myConnection.State != ConnectionState.Open)
            {
                if (File.Exists(_connectionString))
                    myConnection = new SQLiteConnection(StringDecoder.Decode("") + _connectionString);
                else
                    return false;

                // Open is not inside a try, so an error opening an existing file propagates to the
                // caller.
                myConnection.Open();
            }
            return true;
        }

        /// <summary>
        /// Column names come from the reader and every value is stored through ToString, so all
        /// columns hold text; null means failure, while a table with no rows and no columns means
        /// the query matched nothing.
        /// </summary>
        public DataTable select(string charTable, string whats, string where = null, string filterstring = null, int top = 0)
        {
            string wherestring = StringDecoder.Decode("");
            string topstring = StringDecoder.Decode("");
            string dstr = StringDecoder.Decode("");

            DataTable dt = new DataTable();
            Boolean first = true;

            if (!OpenConnection()) { return null; };

            // The filter and where parts are added only when non-blank, and top only when above
            // zero.
            if ((filterstring != null) && (filterstring.Trim() != StringDecoder.Decode("")))
            {
                wherestring = StringDecoder.Decode("") + filterstring;

            }
            if (top > 0) topstring = StringDecoder.Decode("") + top;
            if ((where != null) && (where.Trim() != StringDecoder.Decode("")))
                dstr = StringDecoder.Decode("") + where;

            mySqlCommand = myConnection.CreateCommand();
            mySqlCommand.CommandText = StringDecoder.Decode("") + charTable + StringDecoder.Decode("&ţɶͬѯԡ") + whats + dstr + wherestring + topstring;

            try
            {
                mySqlDataReader = mySqlCommand.ExecuteReader();
                while (mySqlDataReader.Read())
                {
                    for (int z = 0; z < mySqlDataReader.FieldCount; z++)
                    {
                        // Columns are created only while reading the first row; for example 3
                        // fields over 2 rows gives 3 columns added once and 2 rows.
                        if (!first) continue;
                        DataColumn cln = new DataColumn(mySqlDataReader.GetName(z).ToString());
                        dt.Columns.Add(cln);
                    }


                    DataRow myRow = dt.NewRow();
                    first = false;
                    for (int y = 0; y < mySqlDataReader.FieldCount; y++)
                    {
                        myRow[y] = mySqlDataReader.GetValue(y).ToString();
                    }
                    dt.Rows.Add(myRow);
                }


                mySqlDataReader.Close();
            }
            catch (Exception e)
            {
                // Any error during execution or reading gives null rather than a partial table.
                return null;
            }

            return dt;
        }

        /// <summary>
        /// Returns false when the file cannot be opened or the command throws; the where part is
        /// added only when non-blank.
        /// </summary>
        public bool delete(string charTable, string where = null)
        {
            bool res = true;
            string dstr = StringDecoder.Decode("");

            if (!OpenConnection()) { return false; };
            if ((where != null) && (where.Trim() != StringDecoder.Decode("")))
                dstr = StringDecoder.Decode("") + where;


            mySqlCommand = myConnection.CreateCommand();
            mySqlCommand.CommandText = StringDecoder.Decode("") + charTable + dstr;
            try
            {
                mySqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                res = false;
            }

            return res;
        }

        public bool update(string charTable, string[] fields, string[] values, string where = null)
        {
            bool res = true;
            bool first = true;
            string dstr = StringDecoder.Decode("");
            string setstr = StringDecoder.Decode("");

            if (!OpenConnection()) { return false; };

            mySqlCommand = myConnection.CreateCommand();
            // fields sets the count, so values needs at least as many entries; a shorter values
            // array makes ElementAt throw, which the catch turns into false.
            int size = fields.Length;
            try
            {
                for (int i = 0; i < size; i++)
                {
                    // The separator goes before every field except the first.
                    if (first == true)
                    {
                        first = false;
                    }
                    else
                    {
                        setstr += StringDecoder.Decode(".ġ");
                    }

                    int intEnt;
                    // Values that parse as integers are bound as int, others as strings; for
                    // example values {"5","x"} bind @p0 to 5 and @p1 to "x".
                    if (int.TryParse(values.ElementAt(i), out intEnt))
                    {
                        setstr = setstr + fields.ElementAt(i) + StringDecoder.Decode("#Ŀȡ") + "@p" + i;
                        mySqlCommand.Parameters.AddWithValue("@p" + i, intEnt);
                    }
                    else
                    {
                        setstr += fields.ElementAt(i) + StringDecoder.Decode("#Ŀȡ") + "@p" + i;
                        mySqlCommand.Parameters.AddWithValue("@p" + i, values.ElementAt(i));
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }

            // Command text is set only after all parameters are added, and the where part is added
            // only when non-blank.
            if ((where != null) && (where.Trim() != StringDecoder.Decode("")))
                dstr = StringDecoder.Decode("") + where;

            mySqlCommand.CommandText = StringDecoder.Decode("") + charTable + StringDecoder.Decode("%ŗɆ͖С") + setstr + dstr;
            try
            {
                mySqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Returns the value read back by lookup on the same table, parsed as an int, or -1 when
        /// opening fails, the insert throws or the value does not parse.
        /// </summary>
        public int insert(string charTable, string whats, string values)
        {
            int lastID = -1;
            string result = StringDecoder.Decode("");

            if (!OpenConnection()) { return -1; };
            mySqlCommand = myConnection.CreateCommand();
            mySqlCommand.CommandText = StringDecoder.Decode("") + charTable + StringDecoder.Decode("!") +
                whats + StringDecoder.Decode("") + values;

            try
            {
                mySqlCommand.ExecuteNonQuery();
                // Runs only if the insert succeeded; a null from lookup fails TryParse below and
                // so yields -1.
                result = lookup(StringDecoder.Decode(""), charTable, StringDecoder.Decode(""));
            }
            catch (Exception e)
            {
                lastID = -1;
            }

            if (!int.TryParse(result, out lastID))
                lastID = -1;

            return lastID;
        }

        /// <summary>
        /// Runs one fixed statement in a command disposed after use, returning false on open
        /// failure or any error.
        /// </summary>
        public bool compact()
        {
            if (!OpenConnection()) { return false; };
            try
            {
                using (SQLiteCommand cmd = myConnection.CreateCommand())
                {
                    cmd.CommandText = StringDecoder.Decode("");
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads only the first column of the first row via ExecuteScalar.
        /// </summary>
        public string lookup(string whats, string charTable, string where)
        {
            string wherestring = StringDecoder.Decode("");
            object result;
            string sresult = StringDecoder.Decode("");

            if (!OpenConnection()) { return null; };
            if ((where != null) && (where.Trim() != StringDecoder.Decode("")))
                wherestring = StringDecoder.Decode("") + where;

            mySqlCommand = myConnection.CreateCommand();
            mySqlCommand.CommandText = StringDecoder.Decode("") + charTable + StringDecoder.Decode("&ţɶͬѯԡ") + whats + wherestring;
            try
            {
                result = mySqlCommand.ExecuteScalar();

                // A null scalar leaves the initial value in place, so null is returned only for
                // open failure or an exception.
                if (result != null)
                {
                    sresult = result.ToString();
                }
            }
            catch (Exception e)
            {
                return null;
            }

            return sresult;
        }
        
        /// <summary>
        /// Executes the caller's statement unchanged, true unless opening fails or execution
        /// throws.
        /// </summary>
        public bool runSQL(string sqlStatement)
        {
            bool result = true;

            if (!OpenConnection()) { return false; };
            mySqlCommand = myConnection.CreateCommand();
            mySqlCommand.CommandText = sqlStatement;
            try
            {
                mySqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                result = false;
            }

            return result;
        }
    }
}
