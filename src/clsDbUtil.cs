/*
 * Wraps two SQL Server connections per instance: wsConMain, opened from the ConStr entry in
 * config, and wsCon, opened from wsConString or a passed string and optionally inside a
 * transaction. A single SqlCommand is re-pointed at whichever connection a query names, so an
 * instance runs one statement at a time. Callers open, query and close in that order; of the query
 * methods, only wsGetVal opens a connection itself. FnGetServerName reads server details from
 * wins.xml into static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace ChannelManagerPortal
{
    public class clsDbUtil
    {
        /// <summary>
        /// This transaction is begun by the transactional open overloads and ended in
        /// wsCloseConnection(bool, bool).
        /// </summary>
        private SqlTransaction wsTrn;
        private DataTable wsTbl;
        public static SqlConnection con;
        
        public SqlConnection wsCon = new SqlConnection();
        public SqlConnection wsConMain = new SqlConnection();

        /// <summary>
        /// Shared by every query method; its Connection, CommandText and any Transaction stay set
        /// between calls, so a transaction begun on open also covers later wsCon queries.
        /// </summary>
        private SqlCommand wsCmd = new SqlCommand();
        private SqlDataReader wsRedr = null;
        /// <summary>
        /// True while wsTrn holds an open transaction, telling wsCloseConnection(bool, bool)
        /// whether it must commit or roll back.
        /// </summary>
        private bool bTrans;

        private string wsResVal = string.Empty;
        private int wsResInt = 0;

        public static string m_Doc = AppDomain.CurrentDomain.BaseDirectory + "\\wins.xml";
        /// <summary>
        /// These fields are static, so values set by FnGetServerName are shared across all
        /// instances and requests, and the most recent call wins.
        /// </summary>
        public static string SNM = "";
        public static string DbNm = "";
        public static string Uid = "";
        public static string Pwd = "";
        public string wsConString { get; set; }
        public string GDSCode { get; set; }
        public string CompID { get; set; }

        public string ConString { get; set; }

        private string wsConStringMain = string.Empty;
        #region "Constructor"

        public clsDbUtil()
        {
            
        }

        #endregion

        #region "Get Server Details"
        /// <summary>
        /// Loads the first row of the first table in wins.xml and returns true only when SNM, DNM,
        /// USR and PWD are all non-blank after trimming. An empty table leaves earlier static
        /// values in place, so a previous load can still make this return true.
        /// </summary>
        public bool FnGetServerName()
        {
            bool sReturn = false;

            DataSet dsXml = new DataSet();
            dsXml.ReadXml(m_Doc);

            DataTable dtXml = new DataTable();
            dtXml = dsXml.Tables[0];

            if (dtXml != null && dtXml.Rows.Count > 0)
            {
                SNM = dtXml.Rows[0]["SNM"].ToString();
                DbNm = dtXml.Rows[0]["DNM"].ToString();
                Uid = dtXml.Rows[0]["USR"].ToString();
                Pwd = dtXml.Rows[0]["PWD"].ToString();
                GDSCode = dtXml.Rows[0]["GDS"].ToString();
                CompID = dtXml.Rows[0]["COMPID"].ToString();
            }

            if (SNM.Trim().Length > 0 && DbNm.Trim().Length > 0 && Uid.Trim().Length > 0 && Pwd.Trim().Length > 0)
            {
                sReturn = true;
            }

            return sReturn;
        }
        #endregion

        #region "Connection"

        #region "Server Connection"
        public void wsOpenConnection()
        {
            // An already open connection is kept as is, so a changed wsConString takes effect only
            // after the connection is closed.
            if ((this.wsCon == null) || (this.wsCon.State == ConnectionState.Closed) || (this.wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    
                    ConString = wsConString;
                    this.wsCon = new SqlConnection(this.wsConString);
                    this.wsCon.Open();
                }
                catch (SqlException se)
                {
                    // Only the message text is carried into the new exception, prefixed with
                    // SQLError: when it came from a SqlException.
                    throw new Exception("SQLError: " + se.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }
            }
        }

        public void wsOpenConnection(string wsConSrr)
        {
            if ((this.wsCon == null) || (this.wsCon.State == ConnectionState.Closed) || (this.wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    this.wsCon = new SqlConnection(wsConSrr);
                    this.wsCon.Open();
                }
                catch (SqlException se)
                {
                    throw new Exception("SQLError: " + se.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }
            }
        }

        public void wsOpenConnectionMain()
        {
            if ((this.wsConMain == null) || (this.wsConMain.State == ConnectionState.Closed) || (this.wsConMain.State == ConnectionState.Broken))
            {
                try
                {
                    // ConStr is read on every reopen; a missing entry makes ToString throw
                    // NullReferenceException, which the generic catch rewraps.
                    wsConStringMain = ConfigurationManager.ConnectionStrings["ConStr"].ToString();
                    
                    ConString = wsConStringMain;
                    this.wsConMain = new SqlConnection(wsConStringMain);
                    this.wsConMain.Open();
                }
                catch (SqlException se)
                {
                    throw new Exception("SQLError: " + se.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }
            }
        }

        /// <summary>
        /// Returns the shared command, with Connection and Transaction set when isTrans is true. If
        /// wsCon is already open, nothing changes, no new transaction starts, and the command is
        /// returned as it was.
        /// </summary>
        public SqlCommand wsOpenConnection(bool isTrans)
        {
            if ((this.wsCon == null) || (this.wsCon.State == ConnectionState.Closed) || (this.wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    this.wsCon = new SqlConnection(this.wsConString);
                    this.wsCon.Open();
                    bTrans = false;

                    if (isTrans)
                    {
                        wsCmd.Connection = wsCon;
                        this.wsTrn = this.wsCon.BeginTransaction();
                        bTrans = true;

                        wsCmd.Transaction = wsTrn;
                    }
                }
                catch (SqlException se)
                {
                    throw new Exception("SQLError: " + se.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }
            }
            return wsCmd;


        }

        /// <summary>
        /// Works like the overload above, but takes the connection string as a parameter rather
        /// than from wsConString.
        /// </summary>
        public SqlCommand wsOpenConnection(string wsConSrr, bool isTrans)
        {
            if ((this.wsCon == null) || (this.wsCon.State == ConnectionState.Closed) || (this.wsCon.State == ConnectionState.Broken))
            {
                try
                {
                    this.wsCon = new SqlConnection(wsConSrr);
                    this.wsCon.Open();
                    bTrans = false;

                    if (isTrans)
                    {
                        wsCmd.Connection = wsCon;
                        this.wsTrn = this.wsCon.BeginTransaction();
                        bTrans = true;

                        wsCmd.Transaction = wsTrn;
                    }
                }
                catch (SqlException se)
                {
                    throw new Exception("SQLError: " + se.Message);
                }
                catch (Exception err)
                {
                    throw new Exception(err.Message);
                }
            }
            return wsCmd;


        }
        #endregion

        #region "Close Connection"

        public void wsCloseConnection()
        {
            if (this.wsCon != null)
            {
                this.wsCon.Close();
            }
        }
        public void wsCloseConnectionMain()
        {
            if (this.wsConMain != null)
            {
                this.wsConMain.Close();
            }
        }

        /// <summary>
        /// Ends any open transaction and closes wsCon. If both flags are true, Rollback runs after
        /// Commit and throws, so the close is skipped; if both are false, the transaction is rolled
        /// back when the connection closes.
        /// </summary>
        public void wsCloseConnection(bool IsCommit, bool IsRollback)
        {

            if (this.wsCon != null)
            {
                if (bTrans)
                {
                    if (IsCommit)
                    {
                        this.wsTrn.Commit();
                    }

                    if (IsRollback)
                    {

                        this.wsTrn.Rollback();
                    }
                    // Cleared so that a later close does not try to end the same transaction
                    // again.
                    bTrans = false;
                }
                this.wsCon.Close();
            }
        }
        #endregion

        #endregion

        #region "Select"
        public DataTable wsGetRows(string wsQry)
        {

            // Each call builds a fresh table, so tables returned earlier stay with their callers.
            wsTbl = null;

            wsTbl = new DataTable();

            // wsCon must already be open; unlike wsGetVal, this method does not open it.
            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            wsRedr = wsCmd.ExecuteReader();
            wsTbl.Load(wsRedr);

            return wsTbl;

        }

        /// <summary>
        /// Works like wsGetRows but runs on wsConMain, which wsOpenConnectionMain must have opened
        /// first.
        /// </summary>
        public DataTable wsGetRowsMain(string wsQry) // Call Connection for Portal Servers
        {

            wsTbl = null;

            wsTbl = new DataTable();

            wsCmd.Connection = wsConMain;
            wsCmd.CommandText = wsQry;
            wsRedr = wsCmd.ExecuteReader();
            wsTbl.Load(wsRedr);

            return wsTbl;

        }

        public DataTable wsGetRowsMain(string wsQry, params SqlParameter[] wsParams)
        {

            wsTbl = null;

            wsTbl = new DataTable();

            wsCmd.Connection = wsConMain;
            wsCmd.CommandText = wsQry;
            // The parameters are cleared before and after the query so none carry over to the next
            // statement on the shared command, and so each SqlParameter is released, since one
            // parameter cannot belong to two collections.
            wsCmd.Parameters.Clear();
            if (wsParams != null)
                wsCmd.Parameters.AddRange(wsParams);
            try
            {
                wsRedr = wsCmd.ExecuteReader();
                wsTbl.Load(wsRedr);
            }
            finally
            {
                wsCmd.Parameters.Clear();
            }

            return wsTbl;

        }

        public string wsGetVal(string wsQry)
        {
            // Opens the connection only from the Closed state, not from Broken, reusing whatever
            // connection string wsCon already holds.
            if (this.wsCon.State == ConnectionState.Closed)
                this.wsCon.Open();

            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            // A null or DBNull result becomes an empty string.
            wsResVal = Convert.ToString(wsCmd.ExecuteScalar());

            return wsResVal;
        }

        public int wsGetInt(string wsQry)
        {

            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            // No rows gives 0; a DBNull value throws InvalidCastException.
            wsResInt = Convert.ToInt32(wsCmd.ExecuteScalar());

            return wsResInt;

        }

        public void wsInsert(string wsQry)
        {
            wsCmd.Connection = wsCon;
            wsCmd.CommandText = wsQry;
            // The affected-row count is discarded, and any statement, not only an INSERT, can run
            // here.
            wsCmd.ExecuteNonQuery();

        }
        #endregion
    }
}
