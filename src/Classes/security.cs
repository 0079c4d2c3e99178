using System.Data.SqlClient;
using System.Web;

public class security
{
    /// <summary>
    /// Where a request without a session is sent: the login page.
    /// </summary>
    public string SessionExpiryURL
    {
        get { return "Login.aspx"; }
    }

    /// <summary>
    /// Whether the session's role holds the named right on the page set (table sy_role_rights).
    /// </summary>
    public bool getRightsForMRUObjects(string pgs_id, string rightName)
    {
        SqlCommand cmd = new SqlCommand("select count(*) from sy_role_rights where role_id = @role and pageset_id = @pgs and right_name = @right");
        cmd.Parameters.AddWithValue("@role", HttpContext.Current.Session["roleid"].ToString());
        cmd.Parameters.AddWithValue("@pgs", pgs_id);
        cmd.Parameters.AddWithValue("@right", rightName);
        return new HDDatabase().GetDataTable(cmd).Rows[0][0].ToString() != "0";
    }

    public string encodeForJs(string value)
    {
        return HttpUtility.JavaScriptStringEncode(value);
    }
}
