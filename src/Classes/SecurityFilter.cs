/*
 * Builds SQL row filters from the session. An administrator (roleid equal to AdminRoleId) gets
 * empty filters and unchanged queries; anyone else sees only rows owned by themselves or by users
 * whose custodian they are.
 */
using System.Configuration;
using System.Web;

/// <summary>
/// Row filters for non-administrators: their own rows, and the rows of the users they are custodian of.
/// </summary>
public class SecurityFilter
{
    private bool IsAdmin()
    {
        return HttpContext.Current.Session["roleid"].ToString() == ConfigurationManager.AppSettings["AdminRoleId"];
    }

    private string UserRowId()
    {
        return HttpContext.Current.Session["user_afrowid"].ToString().Replace("'", "''");
    }

    public string QueryForAFAdmin()
    {
        return IsAdmin() ? "" : "owner_id = '" + UserRowId() + "'";
    }

    public string QueryForCustodianFilter()
    {
        return IsAdmin() ? "" : "or owner_id in (select af_row_id from sy_usr where custodian = '" + UserRowId() + "')";
    }

    public string applysecurity(string sql)
    {
        if (IsAdmin())
        {
            return sql;
        }
        string filter = "(" + QueryForAFAdmin() + " " + QueryForCustodianFilter() + ")";
        // The filter joins with "and" when the text already holds " where ", so "select * from t
        // where x=1" gains " and (owner_id = '…' or owner_id in (…))".
        return sql + (sql.ToLower().Contains(" where ") ? " and " : " where ") + filter;
    }
}
