/*
 * Wraps ADO.NET access to SQL Server around one connection string, read from the "connect" entry
 * of the configuration file, and adds a few string helpers. filltbl, del_update, datadd and schema
 * reuse the instance's conn and adpt fields. Each of them opens and closes conn around its work
 * and reports failure as null or false. The public stored-procedure methods take a comma-separated
 * list of parameter names plus values given by position, build SqlParameter objects through
 * GetParametersSetFromSp and AssignParameterValues, and pass them to private overloads that open a
 * fresh connection, call PrepareCommand and run the command. ConvertToWords spells an int in
 * Indian grouping, and EnryptString and DecryptString convert text to and from Base64.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;


namespace SqlDBHelper
{
    /// <summary>
    /// Holds one connection, command and adapter per instance, which the table-level methods below
    /// share.
    /// </summary>
    public class DataLayer
    {
        public DataLayer() { }



        // To get connection string from web config
        private static string _connectionString = GETCONNECTIONSTRING(); 
        /// <summary>
        /// This initializer runs for every new instance, so each construction reads the
        /// configuration again.
        /// </summary>
        private string _STRCONNECTIONSTRING = GETCONNECTIONSTRING();
        /// <summary>
        /// Throws when the "connect" entry is absent or empty. Because the static field above calls
        /// this during type initialization, that failure shows up as a TypeInitializationException
        /// on first use of DataLayer.
        /// </summary>
        public static String GETCONNECTIONSTRING()/*To get the connection string from web.config */
        {
            string Db_connect = "";

            var _connectionSettings = ConfigurationManager.ConnectionStrings["connect"];
            if (_connectionSettings == null || string.IsNullOrEmpty(_connectionSettings.ConnectionString))
                throw new Exception("Fatal error: missing connecting string in web.config file");
            string _connectionString = _connectionSettings.ConnectionString;


            // The "connect" entry found above means the collection is not empty, so the loop runs
            // at least once and Db_connect ends up holding that entry's string; each entry's name
            // and provider are written to the console on the way.
            ConnectionStringSettingsCollection settings = ConfigurationManager.ConnectionStrings;

            if (settings != null)
            {
                foreach (ConnectionStringSettings cs in settings)
                {
                    Console.WriteLine(cs.Name);
                    Console.WriteLine(cs.ProviderName);
                    Db_connect = _connectionString;
                }
            }

            return Db_connect;


        }

        /// <summary>
        /// Runs the query text as given on the shared conn and returns every row. Any error is
        /// swallowed and null comes back, so callers must test for null; conn is closed in finally
        /// whether or not Fill succeeded.
        /// </summary>
        public DataTable filltbl(string query)
        {
            try
            {
                conn.Open();
                adpt = new SqlDataAdapter(query, conn);
                DataTable dt = new DataTable();
                adpt.Fill(dt);
                return dt;
            }
            catch(Exception ex)
            {
                string Msg = ex.ToString();
                return null;
            }
            finally { conn.Close(); }


        }

        /// <summary>
        /// Built from the static connection string when the instance is created. filltbl,
        /// del_update, datadd and schema all open and close this same object, and opening an
        /// already open connection throws, so those calls must not overlap on one instance.
        /// </summary>
        SqlConnection conn = new SqlConnection(_connectionString);
        SqlCommand cmd = new SqlCommand();
        SqlDataAdapter adpt = new SqlDataAdapter();

        /// <summary>
        /// Executes the text and reports only success or failure. The affected-row count is
        /// dropped, so a statement that matches no rows still returns true.
        /// </summary>
        public bool del_update(string query)
        {

            try
            {
                cmd = new SqlCommand(query, conn);
                conn.Open();
                cmd.ExecuteNonQuery();
                return true;

            }
            catch (Exception ex)
            {
                string Msg = ex.ToString();
                return false;
            }
            finally { conn.Close(); }
        }


        /// <summary>
        /// Pushes the rows of dt into table tbl. conn must be open before ResolveTableName runs its
        /// lookup on it. The quoted name then goes into a select limited to id 0, which gives the
        /// adapter the column schema, and SqlCommandBuilder derives insert, update and delete
        /// commands from that select. tbl therefore needs an id column, and any failure, including
        /// an unknown table, yields false.
        /// </summary>
        public bool datadd(DataTable dt, string tbl)
        {

            try
            {
                conn.Open();
                adpt = new SqlDataAdapter("select * from " + ResolveTableName(tbl) + " where id between 0 and 0", conn);
                // The builder must exist before Update so that adpt has its generated commands;
                // Update then applies each row by its RowState, for example Added rows become
                // inserts.
                SqlCommandBuilder cb = new SqlCommandBuilder(adpt);

                adpt.Update(dt);
                return true;
            }
            catch (Exception ex)
            {
                string Msg = ex.ToString();
                return false;
            }
            finally { conn.Close(); }
        }



        /// <summary>
        /// Returns tbl's column layout as a DataTable, holding only rows whose id is 0, which suits
        /// building new rows for datadd. It returns null on any failure, including a name
        /// ResolveTableName cannot find.
        /// </summary>
        public DataTable schema(string tbl)
        {

            try
            {
                conn.Open();
                adpt = new SqlDataAdapter("select * from " + ResolveTableName(tbl) + " where id between 0 and 0", conn);
                DataTable dt = new DataTable();
                adpt.Fill(dt);
                return dt;
            }
            catch (Exception ex)
            {
                string Msg = ex.ToString();
                return null;
            }
            finally { conn.Close(); }

        }

        /// <summary>
        /// Asks the server to resolve tbl with OBJECT_ID and returns a bracketed schema.name built
        /// by QUOTENAME, e.g. orders in dbo becomes [dbo].[orders]. An unknown name yields NULL and
        /// an ArgumentException. The lookup runs on the shared conn, so conn must already be open.
        /// </summary>
        private string ResolveTableName(string tbl)
        {
            using (SqlCommand lookup = new SqlCommand("select QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@tbl))) + '.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@tbl)))", conn))
            {
                // A null tbl is sent as DBNull.Value, which makes OBJECT_ID return NULL and leads
                // to the exception below.
                lookup.Parameters.Add("@tbl", SqlDbType.NVarChar, 776).Value = (object)tbl ?? DBNull.Value;
                object name = lookup.ExecuteScalar();
                if (name == null || name == DBNull.Value)
                    throw new ArgumentException("Unknown table: " + tbl);
                return (string)name;
            }
        }

        /// <summary>
        /// Calls stored procedure spName, consulting sp_parameters only when values are given and
        /// then pairing names with values by position. The returned reader owns its connection, so
        /// the caller must close or dispose the reader to release it.
        /// </summary>
        public SqlDataReader ExecuteReader(string spName, string sp_parameters, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            if (parameterValues != null && parameterValues.Length > 0)
            {

                commandParameters = GetParametersSetFromSp(spName, sp_parameters);
                AssignParameterValues(commandParameters, parameterValues);

                return ExecuteReader(CommandType.StoredProcedure, spName, commandParameters);
            }
            else
            {
                // With no values the procedure runs with an empty parameter list and sp_parameters
                // is ignored.
                return ExecuteReader(CommandType.StoredProcedure, spName, new SqlParameter[0]);
            }
        }



        /// <summary>
        /// Uses the same name and value pairing as ExecuteReader and returns the count reported by
        /// ExecuteNonQuery; the connection is opened and closed inside.
        /// </summary>
        public int ExecuteNonQuery(string spName, string sp_parameters, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            if (parameterValues != null && parameterValues.Length > 0)
            {

                commandParameters = GetParametersSetFromSp(spName, sp_parameters);
                AssignParameterValues(commandParameters, parameterValues);

                return ExecuteNonQuery(CommandType.StoredProcedure, spName, commandParameters);
            }
            else
            {
                return ExecuteNonQuery(CommandType.StoredProcedure, spName, new SqlParameter[0]);
            }
        }

        /// <summary>
        /// Fills one DataTable per result set the procedure returns.
        /// </summary>
        public DataSet ExecuteDataset(string spName, string sp_parameters, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            if (parameterValues != null && parameterValues.Length > 0)
            {

                commandParameters = GetParametersSetFromSp(spName, sp_parameters);
                AssignParameterValues(commandParameters, parameterValues);

                return ExecuteDataset(CommandType.StoredProcedure, spName, commandParameters);
            }
            else
            {
                return ExecuteDataset(CommandType.StoredProcedure, spName, new SqlParameter[0]);
            }
        }

        /// <summary>
        /// Returns only the first result set. A procedure that returns none makes Tables[0] throw,
        /// and unlike the overload below, this one does not catch it.
        /// </summary>
        public DataTable ExecuteDataTable(string spName, string sp_parameters, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            DataSet ds;
            if (parameterValues != null && parameterValues.Length > 0)
            {

                commandParameters = GetParametersSetFromSp(spName, sp_parameters);
                AssignParameterValues(commandParameters, parameterValues);

                ds = ExecuteDataset(CommandType.StoredProcedure, spName, commandParameters);
                return ds.Tables[0];


            }
            else
            {
                ds = ExecuteDataset(CommandType.StoredProcedure, spName, new SqlParameter[0]);
                return ds.Tables[0];
            }
        } 

        /// <summary>
        /// Runs a procedure with no parameters on a local connection that hides the conn field. It
        /// returns the first result set, or null on any error, including when no result set comes
        /// back.
        /// </summary>
        public DataTable ExecuteDataTable(string sp_name)
        {
            SqlConnection conn = new SqlConnection(_connectionString);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sp_name, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds.Tables[0];
            }
            catch
            {
                return null;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the procedure yields no rows.
        /// </summary>
        public object ExecuteScalar(string spName, string sp_parameters, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            if (parameterValues != null && parameterValues.Length > 0)
            {

                commandParameters = GetParametersSetFromSp(spName, sp_parameters);
                AssignParameterValues(commandParameters, parameterValues);

                return ExecuteScalar(CommandType.StoredProcedure, spName, commandParameters);
            }
            else
            {
                return ExecuteScalar(CommandType.StoredProcedure, spName, new SqlParameter[0]);
            }
        }

        /// <summary>
        /// Passes cn by reference to the overload below, so a connection that overload opens when
        /// cn is null comes back to the caller, who must then release it, e.g. with
        /// DisposeComponent.
        /// </summary>
        private SqlDataAdapter ExecuteAdapter(string spName, ref SqlConnection cn, params Object[] parameterValues)
        {
            SqlParameter[] commandParameters = null;

            if (parameterValues != null & parameterValues.Length > 0)
            {

                AssignParameterValues(commandParameters, parameterValues);

                return ExecuteAdapter(ref cn, CommandType.StoredProcedure, spName, commandParameters);
            }
            else
            {
                return ExecuteAdapter(ref cn, CommandType.StoredProcedure, spName, new SqlParameter[0]);
            }
        }

        private SqlParameter[] GetParametersSetFromSp(string spName, string sp_parameters)
        {
            string[] arrParameters = sp_parameters.Split(',');

            SqlConnection conn = new SqlConnection(_connectionString);
            SqlCommand cmd1 = new SqlCommand(spName, conn);
            SqlParameter[] commandParamerers = new SqlParameter[arrParameters.Length];

            for (int i = 0; i < arrParameters.Length; i++)
            {
                commandParamerers[i] = cmd1.CreateParameter();
                commandParamerers[i].ParameterName = arrParameters[i];
            }
            return commandParamerers;


        }

        /// <summary>
        /// Clears first so that a reused command does not keep parameters from an earlier call.
        /// </summary>
        private void AttachParameters(SqlCommand command, SqlParameter[] commandParameters)
        {
            command.Parameters.Clear();
            foreach (SqlParameter p in commandParameters)
            {
                command.Parameters.Add(p);
            }
        }

        private void AssignParameterValues(SqlParameter[] commandParameters, Object[] parameterValues)
        {
            int i = 0;

            int j = 0;

            if (commandParameters == null & parameterValues == null) return;
            j = commandParameters.Length - 1;

            for (i = 0; i <= j; i++)
            {
                // GetUpperBound(0) is the last valid index of parameterValues, so positions past
                // it have no value.
                if (i > parameterValues.GetUpperBound(0))
                {
                    commandParameters[i].Value = null;
                }
                else
                {
                    commandParameters[i].Value = parameterValues[i];
                }
            }
        }

        /// <summary>
        /// Opens the connection only when it is not already open, so it works with the freshly
        /// opened connections of the wrapper overloads and with one passed in by a caller. A null
        /// parameter array leaves the command's parameters untouched.
        /// </summary>
        private void PrepareCommand (SqlCommand command, SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            command.Connection = connection;
            command.CommandText = commandText;
            command.CommandType = commandType;
            if (commandParameters != null)
            {
                AttachParameters(command, commandParameters);
            }

        }

        /// <summary>
        /// Closes the connection only if it is open, then disposes it. The ref parameter lets the
        /// caller pass the same variable ExecuteAdapter filled.
        /// </summary>
        private void DisposeComponent(ref SqlConnection cn)
        {
            if (cn.State == ConnectionState.Open)
            {
                cn.Close();
            }
            cn.Dispose();
        }

        /// <summary>
        /// Each call gets its own connection, closed and disposed in finally even when the command
        /// throws, so errors reach the caller instead of becoming a return value.
        /// </summary>
        private int ExecuteNonQuery(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                connection.Open();
                return ExecuteNonQuery(connection, commandType, commandText, commandParameters);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        private int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
         {
            int retval = 0;
            try
            {
                SqlCommand cmd = new SqlCommand();

                PrepareCommand(cmd, connection, commandType, commandText, commandParameters);
                retval = cmd.ExecuteNonQuery();
                // Detaching the parameters lets the same SqlParameter objects be added to another
                // command; ADO.NET refuses that while they still belong to this one.
                cmd.Parameters.Clear();
                return retval;
            }
            catch
            {
                throw;
            }
        }

        private object ExecuteScalar(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                connection.Open();
                return ExecuteScalar(connection, commandType, commandText, commandParameters);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        private object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            object retval = null;
            PrepareCommand(cmd, connection, commandType, commandText, commandParameters);
            retval = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            return retval;
        }

        private DataSet ExecuteDataset(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                connection.Open();
                return ExecuteDataset(connection, commandType, commandText, commandParameters);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// The connection is already open, so Fill leaves it open and the calling overload closes
        /// it in its finally block.
        /// </summary>
        private DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            DataSet ds = new DataSet();
            SqlDataAdapter dataAdapter = null;
            PrepareCommand(cmd, connection, commandType, commandText, commandParameters);
            dataAdapter = new SqlDataAdapter(cmd);
            dataAdapter.Fill(ds);
            cmd.Parameters.Clear();
            return ds;

        }

        /// <summary>
        /// Unlike the other wrappers, this one closes the connection only on failure. On success
        /// the connection stays open until the caller closes the returned reader.
        /// </summary>
        private SqlDataReader ExecuteReader(CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                connection.Open();
                return ExecuteReader(connection, commandType, commandText, commandParameters);
            }
            catch
            {
                connection.Close();
                connection.Dispose();
                throw;
            }
        }

        private SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            SqlDataReader dr = null;
            PrepareCommand(cmd, connection, commandType, commandText, commandParameters);
            // CloseConnection ties the connection's lifetime to the reader, which is why the
            // caller above leaves it open.
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            cmd.Parameters.Clear();
            return dr;
        }

        /// <summary>
        /// Opens a new connection only when none is passed and writes it back through ref. The
        /// adapter is returned unfilled, with the command and its open connection attached, and the
        /// caller must close that connection.
        /// </summary>
        private SqlDataAdapter ExecuteAdapter(ref SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            if (connection == null)
            {
                connection = new SqlConnection(_connectionString);
                connection.Open();
            }
            

            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter dataAdapter = null;
            PrepareCommand(cmd, connection, commandType, commandText, commandParameters);
            dataAdapter = new SqlDataAdapter(cmd);
            return dataAdapter;
        }

        /// <summary>
        /// Spells value in words using Indian grouping: the last three digits are hundreds, tens
        /// and ones, and the digits above them are taken in pairs as Thousand, Lakh, Crore and
        /// Arab. For 123456 the digits become 6, 5 and 4, then groups 23 and 1, giving One Lakh
        /// Twenty Three Thousand Four Hundred Fifty Six. Zero produces no words and returns null,
        /// and an index out of range is caught and yields "Invalid Digit".
        /// </summary>
        public string ConvertToWords(int value)
        {
            try
            {
                int i = 0;
                string[] tempWords = new string[100];
                int k = 0;
                int j = 0;
                string[] oneToNineteen ={"One", "Two", "Three", "Four", "Five", "Six"
, "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve"
, "Thirteen", "Fourteen", "Fifteen", "Sixteen"
, "Seventeen", "Eighteen", "Ninteen","Twenty"
};
                string[] twentyToNinety ={"Twenty", "Thirty", "Fourty", "Fifty", "Sixty"
, "Seventy", "Eighty", "Ninty"
};
                string[] wordPostion ={"Hundred", "Thousand",
                "Lakh", "Crore"
, "Arab"
};
                int[] digits = new int[20];
                int cnt = 0;
                int isExactTens = 0;
                int lastTwoDigits = 0;
                string wordsinNumber = null;
                long remainingValue = value;
                digits[0] = Convert.ToInt16(remainingValue % 10);
                remainingValue = remainingValue / 10;
                digits[1] = Convert.ToInt16(remainingValue % 10);
                remainingValue = remainingValue / 10;
                digits[2] = Convert.ToInt16(remainingValue % 10);
                remainingValue = remainingValue / 10;
                // k indexes the two-digit groups: 3 is thousands, 4 lakhs, 5 crores and 6 arabs,
                // so wordPostion[k - 2] picks the matching word. An int never needs more than k =
                // 6; 2147483647 splits into 647, then 83, 74, 14 and 2.
                k = 2;
                while (remainingValue > 0)
                {
                    k = k + 1;
                    digits[k] = Convert.ToInt16(remainingValue % 100);
                    remainingValue = remainingValue / 100;
                }
                // Groups are emitted from the highest down. A group of 0 matches nothing in the 1
                // to 19 scan and adds no words, so 1000000 gives only Ten Lakh.
                for (; k > 2; k--)
                {
                    if (digits[k] <= 19)
                    {
                        for (i = 1; i <= 19; i++)
                        {
                            if (digits[k] == i)
                            {
                                tempWords[j++] = oneToNineteen[i - 1];
                                tempWords[j++] = wordPostion[k - 2];
                                break;
                            }
                        }
                    }
                    else if ((digits[k] > 10) & (digits[k] < 100))
                    {
                        // An exact ten such as 40 sets isExactTens and leaves i at that value, so
                        // i / 10 - 2 indexes twentyToNinety. Other values such as 47 fall through
                        // to a tens word plus a ones word.
                        for (i = 20; i <= 90; i = i + 10)
                        {
                            if (digits[k] == i)
                            {
                                isExactTens = 1;
                                break;
                            }
                            else
                            {
                                isExactTens = 0;
                            }
                        }
                        if (isExactTens == 1)
                        {
                            tempWords[j++] = twentyToNinety[i / 10 - 2];
                            tempWords[j++] = wordPostion[k - 2];
                        }

                        else
                        {
                            tempWords[j++] = twentyToNinety[digits[k] / 10 - 2];
                            tempWords[j++] = oneToNineteen[(digits[k] % 10) - 1];
                            tempWords[j++] = wordPostion[k - 2];
                        }
                    }
                }
                // The hundreds digit alone gives one word followed by Hundred.
                if (digits[2] > 0)
                {
                    tempWords[j++] = oneToNineteen[(digits[2]) - 1];
                    tempWords[j++] = wordPostion[0];
                }
                // Last two digits above 20 split into a tens word and an optional ones word, e.g.
                // 56 gives Fifty Six and 30 gives Thirty. Values from 1 to 20 come straight from
                // oneToNineteen, whose last entry covers 20.
                if ((digits[1] * 10 + digits[0]) > 20)
                {
                    lastTwoDigits = digits[1] * 10 + digits[0];
                    tempWords[j++] = twentyToNinety[lastTwoDigits / 10 - 2];
                    if (lastTwoDigits % 10 > 0)
                        tempWords[j++] = oneToNineteen[(lastTwoDigits % 10) - 1];
                }
                else
                {
                    lastTwoDigits = digits[1] * 10 + digits[0];
                    if (lastTwoDigits > 0)
                        tempWords[j++] = oneToNineteen[(lastTwoDigits) - 1];
                }


                // Every word, the last included, is followed by two spaces.
                for (cnt = 0; cnt < j; cnt++)
                    wordsinNumber = wordsinNumber + tempWords[cnt] + "  ";

                return wordsinNumber;
            }
            catch
            {
                return ("Invalid Digit");
            }

        }

        /// <summary>
        /// Returns the Base64 form of the UTF-8 bytes, e.g. "Hi" becomes "SGk=". No key is
        /// involved, so DecryptString reverses it. A failure such as null input is swallowed and
        /// the empty string is returned.
        /// </summary>
        public string EnryptString(string strEncrypted)
        {
            string encrypted = string.Empty;
            try
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(strEncrypted);
                encrypted = Convert.ToBase64String(b);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return encrypted;
        }


        /// <summary>
        /// Reverses EnryptString. Text that is not valid Base64 throws a FormatException to the
        /// caller instead of returning empty.
        /// </summary>
        public string DecryptString(string encrString)
        {
            string decrypted = string.Empty;
            try
            {
                byte[] b;
                b = Convert.FromBase64String(encrString);
                decrypted = System.Text.Encoding.UTF8.GetString(b);
            }
            catch
            {
                throw;
            }

            return decrypted;
        }



    }

}
