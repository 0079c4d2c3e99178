using System.Data;
using System.Data.SqlClient;

public class PageInfoLoad
{
    /// <summary>
    /// The page set's master/detail keys in table PageKeys (master_obj, display_att); empty when there are none.
    /// </summary>
    public DataSet GetPageSetPageCtrlInfo(string pagesetId)
    {
        SqlCommand cmd = new SqlCommand("select master_obj, display_att from sy_obj_mas_Detail where object_id in (select A.af_row_id from sy_obj A, sy_pgs B, sy_pgs_mem C where B.af_row_id = C.pageset_id and C.object_id = A.object_id and B.pageset_id = @pgs)");
        cmd.Parameters.AddWithValue("@pgs", pagesetId);
        DataSet ds = new DataSet();
        DataTable dt = new HDDatabase().GetDataTable(cmd);
        dt.TableName = "PageKeys";
        ds.Tables.Add(dt);
        return ds;
    }
}
