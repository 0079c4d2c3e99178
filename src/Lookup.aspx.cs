/*
 * Fills the lookup list from a bind list when the query string has bind, and otherwise from the
 * page set's table. There the text is its first visible control, or the master record's display
 * field when the page set has a master/detail key, and the value is the field CnID names. Rows are
 * sorted by text, and each link calls the page's pick script with value and text; a request
 * without a session goes to the login page.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

/// <summary>
/// The lookup window: the records of a page set (name and e-mail, as Default2 validates them) or the rows of a bind
/// list (bind=id); a pick writes the value and the text into the opener's fields.
/// </summary>
public partial class Lookup : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        security objSecurity = new security();
        // Response.Redirect with one argument ends the response, so an expired session never
        // reaches the queries below.
        if (Session["userid"] == null)
            Response.Redirect(objSecurity.SessionExpiryURL);

        try
        {
            // CnID is cut to letters, digits and underscores because it is placed in the SQL as a
            // column name.
            DataTable dt = Request.QueryString["bind"] != null
                ? new HDDatabase().GetDataTable(new BindControl().GetBindSql(Request.QueryString["bind"]))
                : GetRecords(Request.QueryString["pgs_id"], Regex.Replace(Request.QueryString["CnID"], "[^A-Za-z0-9_]", ""));
            StringBuilder sb = new StringBuilder("<table>");
            foreach (DataRow dr in dt.Select("", "fld"))
            {
                // Values are JavaScript-escaped for the string literal first, then
                // attribute-encoded for the onclick attribute.
                sb.Append("<tr><td><a href=\"#\" onclick=\"pick('" + HttpUtility.HtmlAttributeEncode(objSecurity.encodeForJs(dr["val"].ToString())) + "','"
                    + HttpUtility.HtmlAttributeEncode(objSecurity.encodeForJs(dr["fld"].ToString())) + "');return false;\">"
                    + HttpUtility.HtmlEncode(dr["fld"].ToString()) + "</a></td><td>" + HttpUtility.HtmlEncode(dr["val"].ToString()) + "</td></tr>");
            }
            litRows.Text = sb.Append("</table>").ToString();
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : Lookup : " + ex.Message);
        }
    }

    private DataTable GetRecords(string pgs_id, string emailField)
    {
        HDDatabase objHD = new HDDatabase();
        // One batch returns two result sets: the page's table name and its first visible control
        // by sequence; each must have a row or the indexing below throws.
        SqlCommand cmd = new SqlCommand("select C.page_table_name from sy_pgs A, sy_pgs_mem B, sy_pg C where A.af_row_id = B.pageset_id and B.page_id = C.page_id and A.pageset_id = @pgs;"
            + "select top 1 control_id from sy_pgs A, sy_pgs_mem B, sy_pg C, sy_pg_ctr D where A.af_row_id = B.pageset_id and B.page_id = C.page_id and C.af_row_id = D.page_id and D.control_visible = 1 and A.pageset_id = @pgs order by control_seq asc");
        cmd.Parameters.AddWithValue("@pgs", pgs_id);
        DataSet ds = objHD.GetDataset(cmd);
        string tablename = ds.Tables[0].Rows[0][0].ToString();
        string firstfield = ds.Tables[1].Rows[0][0].ToString();
        DataTable keys = new PageInfoLoad().GetPageSetPageCtrlInfo(pgs_id).Tables["PageKeys"];
        string strsql;
        if (keys.Rows.Count > 0)
        {
            cmd = new SqlCommand("select object_table from sy_obj where object_id = @obj");
            cmd.Parameters.AddWithValue("@obj", keys.Rows[0]["master_obj"].ToString());
            string mastertablename = objHD.GetDataTable(cmd).Rows[0][0].ToString();
            // The text comes from a subquery on the master table that matches its af_row_id to
            // this table's first field.
            strsql = "select (select " + keys.Rows[0]["display_att"] + " from " + mastertablename + " where af_row_id = A." + firstfield + ") as fld, " + emailField + " as val from " + tablename + " A where " + emailField + " is not null";
        }
        else
        {
            strsql = "select " + firstfield + " as fld, " + emailField + " as val from " + tablename + " where " + emailField + " is not null";
        }
        return objHD.GetDataTable(new SecurityFilter().applysecurity(strsql));
    }
}
