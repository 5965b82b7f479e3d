/*
 * Checks and records a circuit board's progress through four test stations in SQL Server. Each
 * work order is a table with one row per board serial (psn) and one bit flag per station. A
 * station may test a board only when its own flag is not yet true and the previous station's flag
 * is. CheckRoute and LogTestResult read the Station, WorkOrder and server settings through Item
 * and pass them to the static helpers. Each helper opens its own connection, brackets the table
 * name with QuoteName, passes the serial as a parameter, and reports failure as false plus a
 * message. InsertData and CreateTable prepare the tables and rows that the checks read and update.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MESUtils
{
    public class MTL_MES : IMes
    {
        /// <summary>
        /// Passes an empty string as the second argument to ConfigManager.ReadConfigItem. The
        /// instance methods call this once per setting on every call, so this class caches no
        /// setting.
        /// </summary>
        static string Item(string name)
        {
            return ConfigManager.ReadConfigItem(name, "");
        }

        /// <summary>Whether this board may be tested at the Station setting.</summary>
        public bool CheckRoute(string pcbSn, out string errMsg)
        {
            // The settings go in the order CheckStation expects: station, work order (the table
            // name), then server, database, user and password.
            return CheckStation(Item("Station"), Item("WorkOrder"), Item("Host"), Item("DBName"), Item("UserId"), Item("Password"), pcbSn, out errMsg);
        }

        /// <summary>A pass sets the station's flag; a fail clears it, so the board is tested there again.</summary>
        public bool LogTestResult(string pcbSn, bool isPass)
        {
            // The helper's message is dropped here, so the caller only sees the bool.
            string errMsg;
            if (isPass)
                return SetStation(Item("Station"), Item("WorkOrder"), Item("Host"), Item("DBName"), Item("UserId"), Item("Password"), pcbSn, out errMsg);
            // Both helpers return false when no row has this serial, so an unknown board reports a
            // failed log whether it passed or failed.
            return UpateStation(Item("Station"), Item("WorkOrder"), Item("Host"), Item("DBName"), Item("UserId"), Item("Password"), pcbSn, out errMsg);
        }

        /// <summary>
        /// NVHandler.CheckSwVer compares this text with the version it reads from the phone.
        /// </summary>
        public string GetSwVer()
        {
            return Item("SwVer");
        }

        /// <summary>The MTL tables hold no password, so none can be given.</summary>
        public bool CalculatePassword(byte[] data, out string pass)
        {
            // An out parameter must be assigned before returning, so pass is set to empty.
            pass = "";
            return false;
        }

        /// <summary>
        /// Brackets a name for SQL Server and doubles any ']' inside it, so the name cannot close
        /// the bracket early. For example, a]b becomes [a]]b], and null becomes [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns true only when the board's row exists, this station's flag is NULL or false, and
        /// the previous station's flag is true. The stations run in the order XH (isWrite), JZ
        /// (isCalibration), ZC (isSynthesizer), BZW (isCheckFlags), and XH needs only its own flag
        /// clear. Every other outcome returns false with a message in errorMessage.
        /// </summary>
        public static bool CheckStation(string station, string workOrder, string host, string DBName, string userId, string password, string psn, out string errorMessage)
        {
            errorMessage = "";

            // CheckStation, SetStation, UpateStation, CreateTable, GetAllTable and InsertData each
            // build this same string from their arguments.
            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                // Open normally throws on failure; this check also covers a call that returns
                // without reaching the Open state.
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "打开数据库失败，连接状态：" + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "打开数据库发生异常：" + connEx.Message;
                return false;
            }

            string strSQL = "";
            // The station name picks which flag column is read. Names match case-sensitively, so
            // "xh" falls to the else branch.
            if ("XH".Equals(station))
            {
                strSQL = "select isWrite from " + QuoteName(workOrder) + " where psn=@psn";
            }
            else if ("JZ".Equals(station))
            {
                strSQL = "select isCalibration from " + QuoteName(workOrder) + " where psn=@psn";
            }
            else if ("ZC".Equals(station))
            {
                strSQL = "select isSynthesizer from " + QuoteName(workOrder) + " where psn=@psn";
            }
            else if ("BZW".Equals(station))
            {
                strSQL = "select isCheckFlags from " + QuoteName(workOrder) + " where psn=@psn";
            }
            else
            {
                errorMessage = "配置文件的Station值非法！";
                // The connection is already open here, and the finally below does not cover this
                // path, so it is closed by hand.
                conn.Close();
                return false;
            }

            SqlDataAdapter dap = new SqlDataAdapter();
            dap.SelectCommand = new SqlCommand(strSQL, conn);
            // The serial can go in as a parameter, but the table name can only be spliced into the
            // text, which is why QuoteName is used.
            dap.SelectCommand.Parameters.AddWithValue("@psn", psn);
            try
            {
                // ExecuteScalar gives the first column of the first row, or null when no row
                // matches. A row whose flag is NULL gives DBNull, whose text is empty.
                object obj = dap.SelectCommand.ExecuteScalar();
                if (obj == null)
                {
                    errorMessage = "数据库不存在该PSN，请检查！";
                    return false;
                }
                // A bit column comes back as a bool whose text is "True", so the text is
                // lowercased before comparing.
                if (obj.ToString().ToLower().Equals("true"))
                {
                    errorMessage = "该工位已测试通过，不能重复测试！";
                    return false;
                }
                else if (obj.ToString().Equals("") || obj.ToString().ToLower().Equals("false"))
                {
                    // This station's flag is clear, so the board may be tested here if the
                    // previous station passed. This second chain names that predecessor's column.
                    string strCheckLastProcess = "";
                    if ("XH".Equals(station))
                    {
                        // XH has no earlier station, so a clear flag is enough.
                        return true;
                    }
                    else if ("JZ".Equals(station))
                    {
                        strCheckLastProcess = "select isWrite from " + QuoteName(workOrder) + " where psn=@psn";
                    }
                    else if ("ZC".Equals(station))
                    {
                        strCheckLastProcess = "select isCalibration from " + QuoteName(workOrder) + " where psn=@psn";
                    }
                    else if ("BZW".Equals(station))
                    {
                        strCheckLastProcess = "select isSynthesizer from " + QuoteName(workOrder) + " where psn=@psn";
                    }
                    else
                    {
                        errorMessage = "配置文件的Station值非法！";
                        return false;
                    }

                    // The same adapter and open connection run the second query.
                    dap.SelectCommand = new SqlCommand(strCheckLastProcess, conn);
                    dap.SelectCommand.Parameters.AddWithValue("@psn", psn);
                    object resultLastProcess = dap.SelectCommand.ExecuteScalar();
                    if (resultLastProcess == null)
                    {
                        errorMessage = "数据库不存在该PSN，请检查！";
                        return false;
                    }

                    if (resultLastProcess.ToString().ToLower().Equals("true"))
                    {
                        //通过
                        return true;
                    }
                    else if (resultLastProcess.ToString().Equals("") || resultLastProcess.ToString().ToLower().Equals("false"))
                    {
                        errorMessage = "请检查前一工站是否过站！";
                        return false;
                    }
                    else
                    {
                        // Any value that is neither empty nor true/false text is echoed in the
                        // message.
                        errorMessage = "未知错误，数据库返回结果：" + resultLastProcess;
                        return false;
                    }
                }
                else
                {
                    errorMessage = "未知错误，数据库返回结果：" + obj;
                    return false;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "发生异常：" + ex.Message;
                return false;
            }
            finally
            {
                // Closes the connection on every path that reached the query, including the
                // returns inside the try.
                conn.Close();
            }
        }

        /// <summary>
        /// Marks the station passed by setting its flag to true on the serial's row, using the same
        /// station-to-column mapping as CheckStation. Returns true when at least one row changed.
        /// Returns false with a message when no row matched or the query threw.
        /// </summary>
        public static bool SetStation(string station, string workOrder, string host, string DBName, string userId, string password, string psn, out string errorMessage)
        {
            errorMessage = "";

            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "打开数据库失败，连接状态：" + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "打开数据库发生异常：" + connEx.Message;
                return false;
            }

            string strSQL = "";
            if ("XH".Equals(station))
            {
                // "true" is sent as text, and SQL Server converts the string to 1 for a bit
                // column.
                strSQL = "update " + QuoteName(workOrder) + " set isWrite='true' where psn=@psn";
            }
            else if ("JZ".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isCalibration='true' where psn=@psn";
            }
            else if ("ZC".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isSynthesizer='true' where psn=@psn";
            }
            else if ("BZW".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isCheckFlags='true' where psn=@psn";
            }
            else
            {
                errorMessage = "配置文件的Station值非法！";
                conn.Close();
                return false;
            }

            SqlCommand cmd = new SqlCommand(strSQL, conn);
            cmd.Parameters.AddWithValue("@psn", psn);
            try
            {
                // ExecuteNonQuery returns the number of rows changed, so 0 means no row had this
                // serial. Several rows with the same serial would all be updated and count as
                // success.
                if (cmd.ExecuteNonQuery() > 0)
                {
                    return true;
                }
                else
                {
                    errorMessage = "过站失败，请重测！";
                    return false;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "发生异常：" + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Reads the first three flags for a PSN from the server and database of the StationConnection
        /// setting (by default a fixed one). The station
        /// argument is not used. If no row matches, it returns true with all flags false.
        /// </summary>
        public static bool GetStation(string station, string workOrder, string psn, out bool isWrite, out bool isCalibration, out bool isSynthesizer, out string errorMessage)
        {
            isWrite = false;
            isCalibration = false;
            isSynthesizer = false;
            errorMessage = "";

            string strConn = ConfigManager.ReadConfigItem("StationConnection", "Data Source = dbserver.example\\SQLEXPRESS; Initial Catalog = Test; User Id = sa; Password = <password>;");
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "DataBase connect failed: " + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "DataBase connect failed: " + connEx.Message;
                return false;
            }

            // Unlike the other helpers, this reads the whole row and picks the flags out by column
            // name.
            string strSQL = "select * from " + QuoteName(workOrder) + " where psn=@psn";

            SqlCommand cmd = new SqlCommand(strSQL, conn);
            cmd.Parameters.AddWithValue("@psn", psn);
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                // If several rows share the serial, the values from the last row read are kept.
                while (dr.Read())
                {
                    // A flag is NULL until its station is passed, as for a freshly inserted row, and
                    // reads as false.
                    isWrite = true.Equals(dr["isWrite"]);
                    isCalibration = true.Equals(dr["isCalibration"]);
                    isSynthesizer = true.Equals(dr["isSynthesizer"]);
                }
                dr.Close();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception occurred：" + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Sets a station's flag to false, the reverse of SetStation. Afterwards CheckStation
        /// treats the station as not yet passed for that board. The row count and error handling
        /// work as in SetStation.
        /// </summary>
        public static bool UpateStation(string station, string workOrder, string host, string DBName, string userId, string password, string psn, out string errorMessage)
        {
            errorMessage = "";

            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "打开数据库失败，连接状态：" + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "打开数据库发生异常：" + connEx.Message;
                return false;
            }

            string strSQL = "";
            if ("XH".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isWrite='false' where psn=@psn";
            }
            else if ("JZ".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isCalibration='false' where psn=@psn";
            }
            else if ("ZC".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isSynthesizer='false' where psn=@psn";
            }
            else if ("BZW".Equals(station))
            {
                strSQL = "update " + QuoteName(workOrder) + " set isCheckFlags='false' where psn=@psn";
            }
            else
            {
                errorMessage = "传入Station参数非法！";
                conn.Close();
                return false;
            }
            SqlCommand cmd = new SqlCommand(strSQL, conn);
            cmd.Parameters.AddWithValue("@psn", psn);
            try
            {
                if (cmd.ExecuteNonQuery() > 0)
                {
                    return true;
                }
                else
                {
                    errorMessage = "站位信息清除失败，请重试！";
                    return false;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "发生异常：" + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Creates a work-order table with the layout the other helpers use: an identity key, a psn
        /// column of up to 50 characters, and the four station flags as nullable bits. The server's
        /// message is returned if the table already exists or the create fails.
        /// </summary>
        public static bool CreateTable(string host, string DBName, string userId, string password, string tableName, out string errorMessage)
        {
            errorMessage = "";
            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "DataBase connect failed: " + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "DataBase connect failed: " + connEx.Message;
                return false;
            }
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // Flags are left nullable, so rows added with only a serial start as NULL, which
                // CheckStation reads like false.
                cmd.CommandText = "CREATE TABLE " + QuoteName(tableName) + "(id int identity(1,1) primary key not null, psn varchar(50), isWrite bit, isCalibration bit, isSynthesizer bit, isCheckFlags bit)";
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception occurred: " + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Lists the names of all user tables in DBName, which in this layout are the work orders.
        /// listName is an empty list, not null, when the connection or query fails.
        /// </summary>
        public static bool GetAllTable(string host, string DBName, string userId, string password, out List<string> listName, out string errorMessage)
        {
            listName = new List<string>();
            errorMessage = "";

            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "DataBase connect failed: " + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "DataBase connect failed: " + connEx.Message;
                return false;
            }

            // sysobjects rows with xtype 'U' are user tables. The leading use statement switches
            // to the bracketed DBName within the same batch.
            string strSQL = "use " + QuoteName(DBName) + " select name from sysobjects where xtype in ('U')";
            SqlCommand cmd = new SqlCommand(strSQL, conn);
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                   string tableName= dr[0].ToString();
                    listName.Add(tableName);
                }
                dr.Close();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception occurred：" + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Adds a row holding only the serial, with every flag NULL, so CheckStation lets only XH
        /// test it first. A serial already present is refused with a message.
        /// </summary>
        public static bool InsertData(string workOrder, string host, string DBName, string userId, string password, string psn, out string errorMessage)
        {
            errorMessage = "";

            string strConn = "data source=" + host + ";" + "initial catalog=" + DBName + ";" +
            "user id=" + userId + ";" + "pwd=" + password;
            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();
                if (!System.Data.ConnectionState.Open.Equals(conn.State))
                {
                    errorMessage = "DataBase connect failed: " + conn.State;
                    return false;
                }
            }
            catch (SqlException connEx)
            {
                errorMessage = "DataBase connect failed: " + connEx.Message;
                return false;
            }

            string strSQL = "";
            // Looks the serial up first; the insert below runs only when this finds no row.
            strSQL = "select psn from " + QuoteName(workOrder) + " where psn=@psn";
            SqlDataAdapter dap = new SqlDataAdapter();
            dap.SelectCommand = new SqlCommand(strSQL, conn);
            dap.SelectCommand.Parameters.AddWithValue("@psn", psn);
            try
            {
                object obj = dap.SelectCommand.ExecuteScalar();
                if (obj == null)
                {
                    string strInsert = "insert into " + QuoteName(workOrder) + "(psn) values(@psn)";
                    dap.SelectCommand = new SqlCommand(strInsert, conn);
                    dap.SelectCommand.Parameters.AddWithValue("@psn", psn);
                    // Any row count other than one returns false with errorMessage left empty.
                    if (dap.SelectCommand.ExecuteNonQuery() == 1)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    // A duplicate serial is refused, so a table filled only through this method
                    // has one row per serial.
                    errorMessage = "The PSN is already exist in the database!";
                    return false;
                }               
            }
            catch (Exception ex)
            {
                errorMessage = "Exception occurred：" + ex.Message;
                return false;
            }
            finally
            {
                conn.Close();
            }
        }


    }
}
