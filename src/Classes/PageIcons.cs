using System.Data.SqlClient;
using System.Web;

public class PageIcons
{
    /// <summary>
    /// An img tag of the page set's icon (sy_pgs.icon under Images/), 16 pixels times size.
    /// </summary>
    public string geticontextfrompageset(string pgs_id, int size)
    {
        SqlCommand cmd = new SqlCommand("select icon from sy_pgs where pageset_id = @pgs");
        cmd.Parameters.AddWithValue("@pgs", pgs_id);
        System.Data.DataTable dt = new HDDatabase().GetDataTable(cmd);
        if (dt.Rows.Count == 0 || dt.Rows[0]["icon"].ToString() == "")
        {
            return "";
        }
        return "<img src=\"Images/" + HttpUtility.HtmlAttributeEncode(dt.Rows[0]["icon"].ToString()) + "\" width=\"" + (16 * size) + "\" height=\"" + (16 * size) + "\" border=\"0\" />";
    }
}
