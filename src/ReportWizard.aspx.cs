/*
 * Runs a multi-step report wizard. The user picks a source object, moves its fields between two
 * list boxes, chooses group-by fields and filters, and the page then saves the definition or
 * renders and exports the report. Page_Load checks the session and rebuilds the group-by lists on
 * every request. On first load it also fills the object list and, given a PK query value, loads a
 * saved report. collect_step_values turns the controls into dsReport, which SaveData writes and
 * generateReport reads to build a SQL select over the object's table. ViewState carries the
 * object's field rows, the report id and the edit flag across postbacks.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Windows.Forms;
using System.Web.Configuration;
using Microsoft.Reporting.WebForms;

public partial class ReportWizard : System.Web.UI.Page
{

    /// <summary>
    /// Starts empty on every request; generateReport fills it through collect_step_values when it
    /// has no tables.
    /// </summary>
    DataSet dsReport = new DataSet();

    string m_PageSetId = "ps_report";
    string m_PageKey = "";
    /// <summary>
    /// Set in Page_Load from ViewState first, then from the PK query value, else empty; SaveData
    /// replaces it with the id it wrote.
    /// </summary>
    string m_Report_id = "";

    PrintDialog printDialog1 = new PrintDialog();

    HDDatabase hdd = new HDDatabase();

    /// <summary>
    /// The chosen object's fields (table 0) and the filter conditions (table 1), kept across postbacks.
    /// </summary>
    DataSet dsRptSrcFlt
    {
        // Returns null until a value is stored; collect_step_values checks for that before reading
        // the filters.
        get { return (DataSet)ViewState["dsRptSrcFlt"]; }
        set { ViewState["dsRptSrcFlt"] = value; }
    }

    /// <summary>
    /// True while the page works on a saved report (m_Report_id), which saving then updates.
    /// </summary>
    bool IsEdit
    {
        // A missing key reads as false, so a fresh page counts as a new report.
        get { return ViewState["IsEdit"] != null && (bool)ViewState["IsEdit"]; }
        set { ViewState["IsEdit"] = value; }
    }

    /// <summary>
    /// The group-by lists, in order.
    /// </summary>
    DropDownList[] GroupLists
    {
        // A new array on each call, but holding the same three controls; index i is the i-th group
        // slot, so group_fields keeps this order.
        get { return new DropDownList[] { ddlGroup1, ddlGroup2, ddlGroup3 }; }
    }

    /// <summary>
    /// The ids of the chosen fields, comma-separated.
    /// </summary>
    private string SelectedFields()
    {
        // Follows the item order of lstSelectedFields1, so items valued "a1" then "b2" give
        // "a1,b2"; an empty list gives "".
        return string.Join(",", lstSelectedFields1.Items.Cast<ListItem>().Select(li => li.Value).ToArray());
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        security objSecurity = new security();
        // Response.Redirect with one argument ends the request, so the code below runs only with a
        // non-empty user id.
        if (Session["userid"] == null)
            Response.Redirect(objSecurity.SessionExpiryURL);

        if (Session["userid"].ToString() == "")
            Response.Redirect(objSecurity.SessionExpiryURL);

        // ViewState wins over the query string, so once SaveData stores a new id, later postbacks
        // use it even when the URL still carries another PK.
        m_Report_id = (ViewState["ReportId"] ?? Request.QueryString["PK"] ?? "").ToString();
        // Runs before postback events on every request, so the visible group lists and their items
        // match hiddenGroupCnt and the chosen fields.
        createGroupingForm(Convert.ToInt32(hiddenGroupCnt.Value));
        if (!Page.IsPostBack)
        {
            try
            {
                IsActionMode();
                getpageicons();
                DataTable dtObjects = hdd.GetDataTable(applysecurity("select object_id, object_name from sy_obj order by object_name"));
                AddDefaultObjects(ref dtObjects);
                // The blank first item stands for no object; cmbObjects_SelectedIndexChanged then
                // leaves the field list empty.
                cmbObjects.Items.Add(new ListItem("", ""));
                foreach (DataRow dr in dtObjects.Rows)
                {
                    // collect_step_values strips everything up to the first "@" to recover the id,
                    // so "OBJECT@17" becomes "17".
                    cmbObjects.Items.Add(new ListItem(dr["object_name"].ToString(), "OBJECT@" + dr["object_id"].ToString()));
                }
                loadOwneridDropDown();
                CheckForChangeOwner();
                if (Request.QueryString["PK"] != null)
                {
                    LoadReport(Request.QueryString["PK"].ToString());
                }
                if (Request.QueryString["vmode"] == "1")
                {
                    // Jumps straight to step index 6 and shows the report; dsReport is still empty
                    // here, so generateReport collects values from the controls LoadReport just
                    // filled.
                    wz_Report.ActiveStepIndex = 6;
                    generateReport(false, "");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the page still renders whatever was filled before the
                // failure.
                LogWriter.WriteLog("Page_Load : Error : " + ex.Message);
            }
        }
    }

    private void LoadReport(string reportId)
    {
        // Three result sets keyed by the same @id: the report row, its filter rows, and the
        // owner's user_id.
        SqlCommand cmd = new SqlCommand("select * from sy_report where af_row_id = @id; select sequence, field, condition, field_value, source_object from report_source_filter where report_id = @id; select user_id from sy_usr where af_row_id = (select owner_id from sy_report where af_row_id = @id)");
        cmd.Parameters.AddWithValue("@id", reportId);
        DataSet ds = hdd.GetDataset(cmd);
        if (ds.Tables[0].Rows.Count == 0)
        {
            // An unknown id leaves the form blank.
            return;
        }
        DataRow dr = ds.Tables[0].Rows[0];
        txtReportName.Text = dr["report_name"].ToString();
        cmbObjects.SelectedValue = "OBJECT@" + dr["source_object"].ToString();
        // Called directly to load the object's fields; it clears the selected list and
        // hfFilterTable, so it must run before fields are moved and filters restored.
        cmbObjects_SelectedIndexChanged(cmbObjects, EventArgs.Empty);
        foreach (string field in dr["selected_fields"].ToString().Split(','))
        {
            // Ids no longer among the object's fields are skipped.
            ListItem li = lstFields.Items.FindByValue(field);
            if (li != null)
            {
                lstFields.Items.Remove(li);
                lstSelectedFields1.Items.Add(li);
            }
        }
        string[] groups = dr["group_fields"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        // Keeps at least one group list visible; "x,y" gives 2, an empty value gives 1.
        hiddenGroupCnt.Value = Math.Max(groups.Length, 1).ToString();
        // Rebuilt after the fields move so the lists offer the loaded fields before their values
        // are set.
        createGroupingForm(Convert.ToInt32(hiddenGroupCnt.Value));
        DropDownList[] lists = GroupLists;
        // Saved groups beyond the three lists are dropped.
        for (int i = 0; i < groups.Length && i < lists.Length; i++)
        {
            lists[i].SelectedValue = groups[i];
        }
        txtFilterGrouping.Text = dr["source_filter_grouping"].ToString();
        hfFilterTable.Value = getSourceFilterInputData(ds.Tables[1]);
        // With a CPY query value the report loads as a copy: IsEdit stays false and no id or owner
        // is kept, so saving inserts a new report under a new key.
        if (Request.QueryString["CPY"] == null)
        {
            IsEdit = true;
            ViewState["ReportId"] = reportId;
            owner_id.Value = dr["owner_id"].ToString();
            txt_owner_id.Text = ds.Tables[2].Rows.Count > 0 ? ds.Tables[2].Rows[0][0].ToString() : "";
        }
    }

    protected void cmbObjects_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            FillSourceFilterFields();
            // Both lists and the filter hidden field are reset so nothing from the previous object
            // carries over.
            lstFields.Items.Clear();
            lstSelectedFields1.Items.Clear();
            hfFilterTable.Value = "";
            if (cmbObjects.SelectedValue != "")
            {
                // An empty filter takes every row, sorted by control_seq; each item's value is the
                // af_row_id stored in selected_fields.
                foreach (DataRow dr in dsRptSrcFlt.Tables[0].Select("", "control_seq asc"))
                {
                    lstFields.Items.Add(new ListItem(dr["control_name"].ToString(), dr["af_row_id"].ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("cmbObjects_SelectedIndexChanged : Error : " + ex.Message);
        }
    }

    protected void btnAddField_Click(object sender, EventArgs e)
    {
        MoveSelected(lstFields, lstSelectedFields1);
    }

    protected void btnRemoveField_Click(object sender, EventArgs e)
    {
        MoveSelected(lstSelectedFields1, lstFields);
    }

    private void MoveSelected(System.Web.UI.WebControls.ListBox from, System.Web.UI.WebControls.ListBox to)
    {
        // ToList takes a snapshot first, since removing from a collection while enumerating it
        // throws.
        foreach (ListItem li in from.Items.Cast<ListItem>().Where(i => i.Selected).ToList())
        {
            from.Items.Remove(li);
            // Cleared so moved items don't arrive pre-selected in the other list.
            li.Selected = false;
            to.Items.Add(li);
        }
        lblFieldsMsg1.Text = "";
        // Rebuilt so the group lists offer the new set of chosen fields.
        createGroupingForm(Convert.ToInt32(hiddenGroupCnt.Value));
    }

    /// <summary>
    /// Shows the first n group-by lists, each offering the chosen fields.
    /// </summary>
    private void createGroupingForm(int n)
    {
        DropDownList[] lists = GroupLists;
        string fields = SelectedFields();
        for (int i = 0; i < lists.Length; i++)
        {
            // Compares the list's items, minus the blank first one, with the chosen fields; with
            // fields "a,b" and items "", a, b the list is left alone, otherwise it is rebuilt and
            // keeps its previous choice if still offered.
            if (string.Join(",", lists[i].Items.Cast<ListItem>().Skip(1).Select(li => li.Value).ToArray()) != fields)
            {
                string selected = lists[i].SelectedValue;
                lists[i].Items.Clear();
                lists[i].Items.Add(new ListItem("", ""));
                foreach (ListItem li in lstSelectedFields1.Items)
                {
                    lists[i].Items.Add(new ListItem(li.Text, li.Value));
                }
                if (lists[i].Items.FindByValue(selected) != null)
                {
                    lists[i].SelectedValue = selected;
                }
            }
            // Hidden lists keep their items and choice; collect_step_values reads only the first
            // hiddenGroupCnt lists.
            lists[i].Visible = i < n;
        }
    }

    /// <summary>
    /// Fills dsReport with the wizard's values: p_sy_report (one row) and p_report_source_filter.
    /// </summary>
    private void collect_step_values(int step)
    {
        try
        {
            DataTable dtReport = new DataTable("p_sy_report");
            foreach (string col in new string[] { "report_name", "source_object", "selected_fields", "group_fields", "source_filter_grouping", "owner_id" })
            {
                dtReport.Columns.Add(col);
            }
            List<string> groups = new List<string>();
            DropDownList[] lists = GroupLists;
            // Blank choices are skipped, so "a", "", "c" give "a,c".
            for (int i = 0; i < Convert.ToInt32(hiddenGroupCnt.Value); i++)
            {
                if (lists[i].SelectedValue != "")
                {
                    groups.Add(lists[i].SelectedValue);
                }
            }
            // Rows.Add fills by position, so the values must follow the column order above. If no
            // object is chosen, IndexOf returns -1 and Substring(0) yields "".
            dtReport.Rows.Add(txtReportName.Text.Trim(),
                cmbObjects.SelectedValue.Substring(cmbObjects.SelectedValue.IndexOf("@") + 1),
                SelectedFields(),
                string.Join(",", groups.ToArray()),
                txtFilterGrouping.Text.Trim(),
                owner_id.Value);

            SqlCommand cmd = new SqlCommand("select sequence, field, condition, field_value, source_object from report_source_filter where report_id = @id");
            // An edited report starts from its stored filter rows; a new one queries with an empty
            // id.
            cmd.Parameters.AddWithValue("@id", IsEdit ? m_Report_id : "");
            DataTable dtFilter = hdd.GetDataTable(cmd);
            dtFilter.TableName = "p_report_source_filter";
            if (dsRptSrcFlt != null)
            {
                getSourceFilter(dtFilter);
            }
            // Clearing first means a repeat call replaces the two tables instead of adding a
            // second table of the same name.
            dsReport.Tables.Clear();
            dsReport.Tables.Add(dtReport);
            dsReport.Tables.Add(dtFilter);
        }
        catch (Exception ex)
        {
            // On failure dsReport may lack the tables that SaveData and generateReport read.
            LogWriter.WriteLog("collect_step_values : Error : " + ex.Message);
        }
    }

    /// <summary>
    /// Saves dsReport: the report row (inserted, or updated when editing), its filter rows and its object.
    /// </summary>
    private bool SaveData()
    {
        try
        {
            if (!validateFields() || !validateOwnerid())
            {
                return false;
            }
            DataRow dr = dsReport.Tables["p_sy_report"].Rows[0];
            // An edit reuses m_Report_id; a new report gets a fresh key from getHashKey.
            string reportId = IsEdit ? m_Report_id : new ScreenReader().getHashKey();
            // One batch writes the report row, removes the old filter rows and object link, and
            // reinserts the link; the filter rows are inserted one by one afterwards.
            SqlCommand cmd = new SqlCommand((IsEdit
                ? "update sy_report set report_name = @name, source_object = @obj, selected_fields = @fields, group_fields = @groups, source_filter_grouping = @grouping, owner_id = @owner, modified_by = @user, modified_at = @now where af_row_id = @id"
                : "insert into sy_report (af_row_id, report_name, source_object, selected_fields, group_fields, source_filter_grouping, owner_id, created_by, created_at, modified_by, modified_at) values (@id, @name, @obj, @fields, @groups, @grouping, @owner, @user, @now, @user, @now)")
                + "; delete from report_source_filter where report_id = @id; delete from sy_report_obj where rpt_id = @id; insert into sy_report_obj (rpt_id, object_id) values (@id, @obj)");
            cmd.Parameters.AddWithValue("@id", reportId);
            cmd.Parameters.AddWithValue("@name", dr["report_name"]);
            cmd.Parameters.AddWithValue("@obj", dr["source_object"]);
            cmd.Parameters.AddWithValue("@fields", dr["selected_fields"]);
            cmd.Parameters.AddWithValue("@groups", dr["group_fields"]);
            cmd.Parameters.AddWithValue("@grouping", dr["source_filter_grouping"]);
            cmd.Parameters.AddWithValue("@owner", owner_id.Value);
            cmd.Parameters.AddWithValue("@user", Session["user_afrowid"].ToString());
            // Stored as UTC text in yyyy-MM-dd HH:mm:ss form.
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            hdd.ExecuteCmdObj(cmd);
            foreach (DataRow drFilter in dsReport.Tables["p_report_source_filter"].Rows)
            {
                cmd = new SqlCommand("insert into report_source_filter (report_id, sequence, field, condition, field_value, source_object) values (@id, @seq, @field, @cond, @value, @obj)");
                cmd.Parameters.AddWithValue("@id", reportId);
                cmd.Parameters.AddWithValue("@seq", Convert.ToInt32(drFilter["sequence"]));
                cmd.Parameters.AddWithValue("@field", drFilter["field"].ToString());
                cmd.Parameters.AddWithValue("@cond", drFilter["condition"].ToString());
                cmd.Parameters.AddWithValue("@value", drFilter["field_value"].ToString());
                cmd.Parameters.AddWithValue("@obj", drFilter["source_object"].ToString());
                hdd.ExecuteCmdObj(cmd);
            }
            // Switches the page to edit mode, so a second save updates this report instead of
            // inserting another.
            m_Report_id = reportId;
            ViewState["ReportId"] = reportId;
            IsEdit = true;
            return true;
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("SaveData : Error : " + ex.Message);
            // The message is HTML-encoded before it goes into the label's markup.
            lblMessage.Text = "&nbsp;<img src='Images/Error.gif' border='0'>&nbsp;" + HttpUtility.HtmlEncode(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Selects the chosen fields of the object's table with the report's filters, ordered by its groups;
    /// shows them in the report viewer, or sends them as a file in the export format.
    /// </summary>
    private void generateReport(bool export, string format)
    {
        try
        {
            // dsReport is empty at the start of each request, so the values come from the current
            // controls.
            if (dsReport.Tables.Count == 0)
            {
                collect_step_values(wz_Report.ActiveStepIndex);
            }
            DataRow dr = dsReport.Tables["p_sy_report"].Rows[0];
            string objectId = dr["source_object"].ToString();
            string table = hdd.GetColumnValue("select object_table from sy_obj where object_id = '" + objectId.Replace("'", "''") + "'");
            List<string> columns = new List<string>();
            foreach (string field in dr["selected_fields"].ToString().Split(','))
            {
                // Quotes are doubled for the DataTable.Select expression; ids not found among the
                // object's fields add no column.
                DataRow[] drFld = dsRptSrcFlt.Tables[0].Select("af_row_id='" + field.Replace("'", "''") + "'");
                if (drFld.Length > 0)
                {
                    string control = drFld[0]["control_id"].ToString().Replace("]", "]]");
                    // Fields whose control_bind_id is "92" become a parenthesised subquery from
                    // getOwnerName, the rest a [table].[control] reference; "]" is doubled so a
                    // name like a]b stays one bracketed identifier, [a]]b].
                    string column = drFld[0]["control_bind_id"].ToString() == "92" ? "(" + getOwnerName(control, objectId) + ")" : "[" + table + "].[" + control + "]";
                    columns.Add(column + " as [" + drFld[0]["control_name"].ToString().Replace("]", "]]") + "]");
                }
            }
            // Trailing semicolons are removed so the clause can be combined and followed by order
            // by.
            string where = getWhereCondForObj(table).TrimEnd(';');
            string securityCond = getWhereCondition();
            // The object's clause loses its leading " where " and is ANDed with the security
            // condition, so " where a=1" and "b=2" give " where (a=1) and b=2".
            if (securityCond.Trim() != "")
            {
                where = " where (" + where.Substring(" where ".Length) + ") and " + securityCond;
            }
            List<string> order = new List<string>();
            // Rows are ordered by the group fields in the order chosen.
            foreach (string group in dr["group_fields"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DataRow[] drFld = dsRptSrcFlt.Tables[0].Select("af_row_id='" + group.Replace("'", "''") + "'");
                if (drFld.Length > 0)
                {
                    order.Add("[" + table + "].[" + drFld[0]["control_id"].ToString().Replace("]", "]]") + "]");
                }
            }
            string sql = "select " + string.Join(", ", columns.ToArray()) + " from [" + table + "]" + where
                + (order.Count > 0 ? " order by " + string.Join(", ", order.ToArray()) : "");
            DataTable dt = hdd.GetDataTable(sql);
            ReportViewer1.LocalReport.DataSources.Clear();
            // The name "p_report" is the data source name the local report looks up.
            ReportViewer1.LocalReport.DataSources.Add(new ReportDataSource("p_report", dt));
            if (export)
            {
                byte[] bytes = ReportViewer1.LocalReport.Render(format);
                Response.Clear();
                // "DOC" gets the Word type and any other format the Excel type; the file name
                // takes the lowercased format, so "EXCEL" gives report.excel.
                Response.ContentType = format == "DOC" ? "application/msword" : "application/vnd.ms-excel";
                Response.AddHeader("Content-Disposition", "attachment; filename=report." + format.ToLower());
                Response.BinaryWrite(bytes);
                Response.Flush();
                // SuppressContent and CompleteRequest keep the page markup out of the response
                // after the file bytes.
                Response.SuppressContent = true;
                Context.ApplicationInstance.CompleteRequest();
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("generateReport : Error : " + ex.Message);
        }
    }

    protected void wz_Report_CancelButtonClick(object sender, EventArgs e)
    {
        string strDestURL = Navigator.getURL(Request.Url.ToString());
        // With false the redirect doesn't end the request itself; CompleteRequest then skips the
        // rest of the pipeline.
        Response.Redirect(strDestURL, false);
        Context.ApplicationInstance.CompleteRequest();
    }
}
