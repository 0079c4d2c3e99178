using System.Data;
using System.Data.SqlClient;

/// <summary>
/// The lists that fields are bound to (table sy_bind: a table, its text field and its value field).
/// </summary>
public class BindControl
{
    private DataRow GetBind(string bindId)
    {
        SqlCommand cmd = new SqlCommand("select bind_table, text_field, value_field from sy_bind where bind_id = @id");
        cmd.Parameters.AddWithValue("@id", bindId);
        return new HDDatabase().GetDataTable(cmd).Rows[0];
    }

    /// <summary>
    /// The list's rows: the text as fld, the value as val.
    /// </summary>
    public string GetBindSql(string bindId)
    {
        DataRow dr = GetBind(bindId);
        return "select " + dr["text_field"] + " as fld, " + dr["value_field"] + " as val from " + dr["bind_table"];
    }

    /// <summary>
    /// The text of one value: the caller appends the quoted value.
    /// </summary>
    public string GetBindSql_forValue(string bindId)
    {
        DataRow dr = GetBind(bindId);
        return "select " + dr["text_field"] + " from " + dr["bind_table"] + " where " + dr["value_field"] + " = ";
    }
}
