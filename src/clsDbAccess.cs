/*
 * Runs SQL text on one SqlConnection kept for the object's life, opening it only when closed and
 * closing it after each call. It returns either a DataTable or the first column of the first row
 * converted to string, int or double.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;

namespace ChannelManagerPortal
{
    public class clsDbAccess
    {
        public string conString { get; set; }

        SqlCommand cmd = new SqlCommand();
        SqlConnection con = new SqlConnection();

        public clsDbAccess(string conString)
        {
            con.ConnectionString = conString;
            this.conString = conString;
        }

        #region "Select"
        public DataTable fnSelectRecords(string sql)
        {
            
            cmd = new SqlCommand(sql, con);
            if (con.State == ConnectionState.Closed)
                con.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            DataTable dataTable = new DataTable();
            dataTable.Load(dr);

            if (con.State == ConnectionState.Open)
                con.Close();

            return dataTable;
        }

        public String fnSelectString(string sql)
        {
            cmd = new SqlCommand(sql, con);

            if (con.State == ConnectionState.Closed)
                con.Open();

            // Convert.ToString turns a null result (no rows) or a DBNull result into an empty
            // string.
            string sOutput = Convert.ToString(cmd.ExecuteScalar());

            if (con.State == ConnectionState.Open)
                con.Close();

            return sOutput;
        }

        public int fnSelectInt(string sql)
        {
            cmd = new SqlCommand(sql, con);
            if (con.State == ConnectionState.Closed)
                con.Open();

            // No rows gives 0, a DBNull value throws InvalidCastException, and a decimal 2.5
            // rounds to even, giving 2.
            int sOutput = Convert.ToInt32(cmd.ExecuteScalar());

            if (con.State == ConnectionState.Open)
                con.Close();

            return sOutput;
        }

        public double fnSelectDbl(string sql)
        {
            // Resets the connection string from conString before each use; setting it on an open
            // connection would throw, so this depends on the previous call having closed the
            // connection.
            con.ConnectionString = conString;
            cmd = new SqlCommand(sql, con);
            if (con.State == ConnectionState.Closed)
                con.Open();

            double sOutput = Convert.ToDouble(cmd.ExecuteScalar());

            if (con.State == ConnectionState.Open)
                con.Close();

            return sOutput;
        }
        #endregion
    } 
}
