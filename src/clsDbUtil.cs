/*
 * Wraps one SQL Server connection, one reusable command and an optional transaction for running
 * text queries. The constructor reads server, database, user, password and post URL from the first
 * row of wins.xml in the application's base directory, then builds a connection string from them.
 * Callers open a connection through a wsOpenConnection overload and run queries with wsGetRows,
 * wsGetVal, wsGetInt or wsInsert, which all reuse the same command on the current connection. They
 * finish with wsCloseConnection, passing commit or rollback flags when a transaction was started.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic; // for list
using System.Data;
using System.Data.SqlClient;
using System.Xml; // for xml file xml

namespace RennoLio
{

    public class clsDbUtil
    {
        public SqlConnection wsCon = new SqlConnection();
        /// <summary>
        /// One command is shared by every query method; once a transaction is begun its Transaction
        /// property stays set, so later queries through it run inside that transaction.
        /// </summary>
        SqlCommand wsCmd = new SqlCommand();
        SqlTransaction wsTrn;
        SqlDataReader wsRedr = null;
        DataTable wsTbl;
        string wsResVal = string.Empty;
        int wsResInt = 0;
        public string wsConString = string.Empty;
        public static SqlConnection con;
        /// <summary>
        /// These settings are static, so each new instance's read of the file overwrites the values
        /// seen by every other instance.
        /// </summary>
        public static string m_Doc = AppDomain.CurrentDomain.BaseDirectory + "\\wins.xml", SNM = "", DbNm = "", Uid = "", Pwd = "";

        /// <summary>
        /// Set to true when a transaction is begun and reset to false only when a connection is
        /// freshly opened; closing does not clear it.
        /// </summary>
        bool bTrans;
        private string connString;
        private string postUrl;
        private string rosetApiKey;
        private string detectLangKey;
        private string otherLangs;
        public string ConString { get => connString; set => connString = value; }
        public string PostURL { get => postUrl; set => postUrl = value; }
        public string _rosetApiKey { get => rosetApiKey; set => rosetApiKey = value; }
        public string _detectLangKey { get => detectLangKey; set => detectLangKey = value; }
        public string othLangs { get => otherLangs; set => otherLangs = value; }
        public clsDbUtil()
        {
            FnGetServerName();

        }


        /// <summary>
        /// Loads the XML into a DataSet and copies the first row of its first table. If that table
        /// has no rows, the earlier static values (or empty strings) are checked and wsConString
        /// keeps its old value. Returns true only when server, database, user and password are all
        /// non-blank after trimming; the constructor ignores the result.
        /// </summary>
        public bool FnGetServerName()
        {
            bool ret = false;
            DataSet xmldoc = new DataSet();
            xmldoc.ReadXml(m_Doc);
            DataTable dtstore = xmldoc.Tables[0];
            if (dtstore != null && dtstore.Rows.Count > 0)
            {
                SNM = dtstore.Rows[0]["SNM"].ToString();
                DbNm = dtstore.Rows[0]["DNM"].ToString();
                Uid = dtstore.Rows[0]["USR"].ToString();
                Pwd = dtstore.Rows[0]["PWD"].ToString();
                PostURL = dtstore.Rows[0]["POSTURL"].ToString(); 
                // With SNM "srv", DNM "db", USR "u" and PWD "p", this gives
                // "Server=srv;Database=db;UID =u; Pwd=p;".
                wsConString = "Server=" + SNM + ";Database=" + DbNm + ";UID =" + Uid + "; Pwd=" + Pwd + ";";
                
            }
            if (SNM.Trim().Length > 0 && DbNm.Trim().Length > 0 && Uid.Trim().Length > 0 && Pwd.Trim().Length > 0)
                ret = true;

            return ret;
        }



        //Open Connection
        public void wsOpenConnection()
        {
            
            // A new connection is made only when there is no usable one; an already open
            // connection is reused as is.
            if ((wsCon == null) || (wsCon.State == ConnectionState.Closed) || (wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    // ConString mirrors the string actually used, so callers can read it after
                    // opening.
                    ConString = wsConString;
                    wsCon = new SqlConnection(wsConString);
                    wsCon.Open();
                    bTrans = false;

                }
                catch (SqlException tderr)
                {
                    // Errors are rethrown as plain Exception with only the message, so callers
                    // catching SqlException will not see them.
                    throw new Exception("SQLError: " + tderr.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }

            }
        }

        //Overload for external string connection
        public void wsOpenConnection(string wsConStr)
        {

            if ((wsCon == null) || (wsCon.State == ConnectionState.Closed) || (wsCon.State == ConnectionState.Broken))
            {
                try
                {

                    // Unlike the parameterless overload, this one does not update ConString.
                    wsCon = new SqlConnection(wsConStr);
                    wsCon.Open();
                    bTrans = false;
                }
                catch (SqlException tderr)
                {
                    throw new Exception("SQLError: " + tderr.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }

            }
        }

        //Tranaction connection
        public SqlCommand wsOpenConnection(bool isTrans)
        {

            // When isTrans is true, returns the shared command already bound to the connection and
            // transaction, so the caller can run its own statements inside it.
            if ((wsCon == null) || (wsCon.State == ConnectionState.Closed) || (wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    wsCon = new SqlConnection(wsConString);
                    wsCon.Open();
                    bTrans = false;

                    if (isTrans == true)
                    {
                        wsCmd.Connection = wsCon;
                        wsTrn = wsCon.BeginTransaction();
                        bTrans = true;
                        wsCmd.Transaction = wsTrn;
                    }
                }
                catch (SqlException tderr)
                {
                    throw new Exception("SQLError: " + tderr.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }

            }
            else if (isTrans == true && bTrans == false)
            {
                // A connection already open from an earlier call gets its transaction here.
                wsCmd.Connection = wsCon;
                wsTrn = wsCon.BeginTransaction();
                bTrans = true;
                wsCmd.Transaction = wsTrn;
            }

            // When isTrans is false on a fresh connection, the returned command is not yet bound
            // to it; the query methods bind it themselves.
            return wsCmd;
        }



        //Overload of tranaction connection for external Connection
        public SqlCommand wsOpenConnection(string wsConStr, bool isTrans)
        {

            // If a connection is already open, the passed string is ignored and the existing
            // connection is kept.
            if ((wsCon == null) || (wsCon.State == ConnectionState.Closed) || (wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    wsCon = new SqlConnection(wsConStr);
                    wsCon.Open();
                    bTrans = false;

                    if (isTrans == true)
                    {
                        wsCmd.Connection = wsCon;
                        wsTrn = wsCon.BeginTransaction();
                        bTrans = true;
                        wsCmd.Transaction = wsTrn;
                    }

                }
                catch (SqlException tderr)
                {
                    throw new Exception("SQLError: " + tderr.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }

            }
            else if (isTrans == true && bTrans == false)
            {
                // A connection already open from an earlier call gets its transaction here.
                wsCmd.Connection = wsCon;
                wsTrn = wsCon.BeginTransaction();
                bTrans = true;
                wsCmd.Transaction = wsTrn;
            }

            return wsCmd;
        }

        //Close Connection
        public void wsCloseConnection()
        {
            // Closes without touching bTrans or wsTrn; those keep their values until the next
            // fresh open.
            if (wsCon != null)
            {
                wsCon.Close();
            }
        }


        //close connection for trasaction connection
        public void wsCloseConnection(bool IsCommit, bool IsRollback)
        {
            if (wsCon != null)
            {
                try
                {
                    // The two flags are checked independently; with both true, Rollback runs on a
                    // transaction Commit has already completed and throws, but the finally block
                    // still closes.
                    if (bTrans == true)
                    {
                        if (IsCommit == true)
                        {
                            wsTrn.Commit();
                        }

                        if (IsRollback == true)
                        {
                            wsTrn.Rollback();
                        }
                    }
                }
                finally
                {
                    // Closing without commit leaves any open transaction to be rolled back by the
                    // server; a Commit or Rollback that throws still closes.
                    wsCon.Close();
                }
            }
        }


        //To execute select table query
        public DataTable wsGetRows(string wsQry)
        {
            // A new table is created on each call, so tables returned earlier are not refilled.
            // This method needs an open connection; unlike wsGetVal, it does not reopen a closed
            // one.
            wsTbl = new DataTable();
            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            wsRedr = wsCmd.ExecuteReader();
            wsTbl.Load(wsRedr);
            return wsTbl;
        }


        //To execute select Val
        public string wsGetVal(string wsQry)
        {
            // wsGetVal is the only query method that reopens a closed connection, reusing the
            // existing connection object and its string.
            if (wsCon.State == ConnectionState.Closed)
                wsCon.Open();

            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            // Convert.ToString maps both a null result (no rows) and DBNull to an empty string.
            wsResVal = Convert.ToString(wsCmd.ExecuteScalar());
            return wsResVal;
        }


        //To execute select Id
        public int wsGetInt(string wsQry)
        {
            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            // A null result (no rows) becomes 0, a string "42" becomes 42, and DBNull or
            // non-numeric text throws.
            wsResInt = Convert.ToInt32(wsCmd.ExecuteScalar());
            return wsResInt;
        }

        //To Execute others Query
        public void wsInsert(string wsQry)
        {
            // Runs any non-query statement, not only inserts; the affected-row count is discarded.
            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;

            wsCmd.ExecuteNonQuery();
        }

    }
}
