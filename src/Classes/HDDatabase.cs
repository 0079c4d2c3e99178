using System.Configuration;
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// Data access for the pages: a new connection to the database of Web.config's "BrineFen" connection string per call.
/// </summary>
public class HDDatabase
{
    private SqlConnection OpenConnection()
    {
        SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["BrineFen"].ConnectionString);
        con.Open();
        return con;
    }

    /// <summary>
    /// One table for each result set of the batch.
    /// </summary>
    public DataSet GetDataset(string sql)
    {
        return GetDataset(new SqlCommand(sql));
    }

    public DataSet GetDataset(SqlCommand cmd)
    {
        DataSet ds = new DataSet();
        using (SqlConnection con = OpenConnection())
        {
            cmd.Connection = con;
            new SqlDataAdapter(cmd).Fill(ds);
        }
        return ds;
    }

    public DataTable GetDataTable(string sql)
    {
        return GetDataTable(new SqlCommand(sql));
    }

    public DataTable GetDataTable(string sql, string tableName)
    {
        DataTable dt = GetDataTable(sql);
        dt.TableName = tableName;
        return dt;
    }

    public DataTable GetDataTable(SqlCommand cmd)
    {
        DataSet ds = GetDataset(cmd);
        DataTable dt = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        ds.Tables.Remove(dt);
        return dt;
    }

    /// <summary>
    /// The first row, or null when there is none.
    /// </summary>
    public DataRow GetTableRow(string sql)
    {
        DataTable dt = GetDataTable(sql);
        return dt.Rows.Count > 0 ? dt.Rows[0] : null;
    }

    /// <summary>
    /// The first column of the first row as text; empty when there is none.
    /// </summary>
    public string GetColumnValue(string sql)
    {
        DataRow dr = GetTableRow(sql);
        return dr == null ? "" : dr[0].ToString();
    }

    public string GetColumnValue(string table, string column, string where)
    {
        return GetColumnValue("select top 1 " + column + " from " + table + " where " + where);
    }

    /// <summary>
    /// Runs the command on a new connection; the rows affected.
    /// </summary>
    public int ExecuteCmdObj(SqlCommand cmd)
    {
        using (SqlConnection con = OpenConnection())
        {
            cmd.Connection = con;
            return cmd.ExecuteNonQuery();
        }
    }
}
