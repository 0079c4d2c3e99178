/*
 * Drives a multi-step report wizard page. The save, preview and export handlers collect the active
 * step's values, optionally persist them through SaveData, and then either leave through the
 * cancel handler or move to step index 6 and call generateReport. Helpers build SQL text: owner
 * subqueries, security clauses that merge the admin and custodian filters, and WHERE clauses for
 * the report's source filters. Source filters move between a hidden field, the
 * p_report_source_filter table and SQL as JSON objects with fldid, cndid and val. dsRptSrcFlt is
 * shared by the filter methods and must be loaded by FillSourceFilterFields before them: its table
 * 0 holds the page's controls and table 1 the condition members.
 */
using System;
using System.Collections;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;

public partial class ReportWizard : System.Web.UI.Page
{
    /// <summary>
    /// Builds SQL subquery text but does not run it. The query selects one column from sy_usr whose
    /// af_row_id equals attrib_id, qualified by the object's table name. The column name comes from
    /// a sy_acr_mem lookup and falls back to user_id when blank. If sy_obj has no row for objName,
    /// objName itself is used as the qualifier. Example: attrib_id "owner_id" with object table
    /// "tbl_x" gives "select top 1 user_id from sy_usr where af_row_id=tbl_x.owner_id".
    /// </summary>
    private string getOwnerName(string attrib_id, string objName)
    {
        // Starting from attrib_id means any failure below returns the bare attribute name instead
        // of a query.
        string _strSQL = attrib_id;
        try
        {
            string fld = hdd.GetColumnValue("sy_acr_mem", "mem_id", "af_row_id='30583eb791cb7d5b'");
            // A lookup value that is empty or only whitespace counts as missing.
            fld = fld.Trim().Length == 0 ? "user_id" : fld;

            System.Data.DataTable _dtobject_table = hdd.GetDataTable("select object_table from sy_obj where [object_id]='" + objName.Replace("'", "''") + "'");

            if (_dtobject_table.Rows.Count > 0)
            {
                _strSQL = "select top 1 " + fld + " from sy_usr where af_row_id="
                    + _dtobject_table.Rows[0]["object_table"].ToString() + "." + attrib_id;
            }
            else
            {
                // With no sy_obj row, the object id is used directly as the table qualifier.
                _strSQL = "select top 1 " + fld + " from sy_usr where af_row_id="
                     + objName + "." + attrib_id;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("getOwnerName : Error : " + ex.Message);
        }
        return _strSQL;
    }

    /// <summary>
    /// Puts the page-set icon text for the pgs_id query value in front of the wizard header label.
    /// A missing pgs_id or label throws, the error is logged, and the label stays as it was.
    /// </summary>
    private void getpageicons()
    {
        PageIcons icons = new PageIcons();
        HDDatabase hddpgicons = new HDDatabase();
        try
        {
            // The label is found by its full generated unique id under the master page. Renaming
            // the wizard, its header container or the placeholder makes this return null, so the
            // next line throws into the catch.
            Label lbl_page = (Label)Master.FindControl("ctl00$ContentPlaceHolder3$wz_Report$HeaderContainer$Label3");
            lbl_page.Text = "&nbsp;" + icons.geticontextfrompageset(Request.QueryString["pgs_id"].ToString(), 2) + "&nbsp;" + lbl_page.Text;
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error :getpageicons() " + ex.Message);
        }
        finally
        {
            icons = null;
        }
    }

    /// <summary>
    /// Sets the owner fields to the signed-in user for a new report (no PK) or a copy (PK plus
    /// CPY). When editing an existing report without CPY, the fields are left unchanged. Missing
    /// session keys throw and are only logged.
    /// </summary>
    private void loadOwneridDropDown()
    {
        HDDatabase hdd = new HDDatabase();
        BindControl bindCtl = new BindControl();
        try
        {
            if (Request.QueryString["PK"] == null)
            {
                owner_id.Value = Session["user_afrowid"].ToString();
                txt_owner_id.Text = Session["userid"].ToString();
            }

            if ((Request.QueryString["PK"] != null)
                && Request.QueryString["CPY"] != null)
            {
                owner_id.Value = Session["user_afrowid"].ToString();
                txt_owner_id.Text = Session["userid"].ToString();
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : loadOwneridDropDown :" + ex.Message);
        }
    }

    /// <summary>
    /// Resolves the typed owner name against the list from bind SQL "92", whose rows carry fld
    /// (display) and val (stored id). A match stores val in owner_id and returns true. Blank text,
    /// or a list with no rows, returns true with owner_id cleared. A null dataset, a dataset with
    /// no tables, or a name not in the list returns false and shows the HTML-encoded text in both
    /// message labels.
    /// </summary>
    private bool validateOwnerid()
    {
        bool valid = false;
        HDDatabase hdd = new HDDatabase();
        BindControl bindCtl = new BindControl();
        DataSet ds = new DataSet();
        string sql = bindCtl.GetBindSql("92");
        ds = hdd.GetDataset(sql);
        if (ds != null)
        {
            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Quotes are doubled so a name such as O'Neil matches inside the DataTable
                    // filter. The result is used only when the text is not blank.
                    DataRow[] drs = ds.Tables[0].Select("fld = '" + txt_owner_id.Text.Trim().Replace("'", "''") + "'");
                    if (txt_owner_id.Text.Trim() != "")
                    {
                        if (drs.Length > 0)
                        {
                            owner_id.Value = drs[0]["val"].ToString();
                            valid = true;
                        }
                    }
                    else
                    {
                        valid = true;
                        owner_id.Value = "";
                    }
                }
                else
                {
                    // With an empty lookup list, any typed text is accepted and the owner is
                    // cleared.
                    valid = true;
                    owner_id.Value = "";
                }
            }
        }

        if (!valid)
        {
            lblMessage.Text = "&nbsp;<img src='Images/Error.gif' border='0'>&nbsp;Invalid data for Owner :" + HttpUtility.HtmlEncode(txt_owner_id.Text);
            lblGroupMsg.Text = "&nbsp;<img src='Images/Error.gif' border='0'>&nbsp;Invalid data for Owner :" + HttpUtility.HtmlEncode(txt_owner_id.Text);
        }
        return valid;
    }

    /// <summary>
    /// Returns the af_row_id for a user id, or an empty string when the lookup throws. The
    /// exception is discarded without logging.
    /// </summary>
    private string getUseraf_row_idfromUser(string userid)
    {
        string af_row_id = "";
        try
        {
            string sSql = "select af_row_id from sy_usr where user_id = '" + userid.Replace("'", "''") + "'";
            af_row_id = hdd.GetColumnValue(sSql);
        }
        catch { }
        return af_row_id;
    }
    /// <summary>
    /// Combines the admin filter with the custodian filter. A custodian fragment that starts with
    /// "or" is appended as is; otherwise the two are joined with " and ". Example: admin "a=1",
    /// custodian "b=2" gives "(a=1 and b=2) "; custodian "or b=2" gives "(a=1 or b=2) ". An empty
    /// custodian fragment returns the admin filter unchanged and unparenthesized. The "or" check is
    /// case-sensitive and does not skip leading spaces.
    /// </summary>
    private string getWhereCondition()
    {
        string sSQL = "";
        try
        {
            SecurityFilter sf = new SecurityFilter();
            sSQL = sf.QueryForAFAdmin();
            string qry = sf.QueryForCustodianFilter();
            if (qry.Trim() != "")
            {
                if (!qry.StartsWith("or"))
                {
                    if (sSQL.Trim() != "")
                    {
                        sSQL = "(" + sSQL + " and " + qry + ") ";
                    }
                    else
                    {
                        sSQL = "(" + qry + ") ";
                    }
                }
                else
                {
                    if (sSQL.Trim() != "")
                    {
                        sSQL = "(" + sSQL + " " + qry + ") ";
                    }
                    else
                    {
                        sSQL = "(" + qry + ") ";
                    }
                }
            }
            sf = null;
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("getWhereCondition : Error : " + ex.Message);
        }
        return sSQL;
    }

    /// <summary>
    /// Adds the merged admin and custodian filter to sql as a WHERE clause. That clause is OR-ed
    /// with the object ids of reports the session role may access. The text starts with "where", so
    /// the incoming sql must not already have a WHERE clause. When sql contains the lowercase
    /// "order by", the clause goes just before it; otherwise it is appended. When the merged filter
    /// is empty, sql is returned unchanged, and on any exception sql is returned as it was.
    /// </summary>
    private string applysecurity(string sql)
    {
        try
        {
            SecurityFilter sf = new SecurityFilter();
            string sqry = sf.QueryForAFAdmin();
            string qry = sf.QueryForCustodianFilter();
            if (qry.Trim() != "")
            {
                if (!qry.StartsWith("or"))
                {
                    // In the "and" case no parentheses are added. SQL evaluates AND first, so "x
                    // and y or object_id in (...)" means (x and y) or the role-access list.
                    sqry = (sqry.Trim() != "" ? sqry + " and " : "") + qry;
                }
                else
                {
                    sqry = "(" + sqry + " " + qry + ") ";
                }
            }
            if (sql.Contains("order by"))
            {
                if (sqry.Trim() != "")
                {
                    sql = sql.Replace("order by", "where " + sqry + " or object_id in (select object_id from sy_report_obj where rpt_id in (select report_id from sy_report_acc where role_id = '" + HttpContext.Current.Session["roleid"] + "' and is_accessible = 1)) order by");
                }
            }
            else
            {
                if (sqry.Trim() != "")
                {
                    sql += " where " + sqry + " or object_id in (select object_id from sy_report_obj where rpt_id in (select report_id from sy_report_acc where role_id = '" + HttpContext.Current.Session["roleid"] + "' and is_accessible = 1))";
                }
            }
        }
        catch { }
        return sql;
    }

    /// <summary>
    /// Disables the owner textbox and hides its search image unless the user has the change_owner
    /// right for the pgs_id page set. Any exception, such as a missing pgs_id, also locks the
    /// fields, so failure leaves the owner unchangeable.
    /// </summary>
    private void CheckForChangeOwner()
    {
        try
        {
            security objSecurity = new security();
            bool hasAccess = false;
            hasAccess = objSecurity.getRightsForMRUObjects(HttpContext.Current.Request.QueryString["pgs_id"].ToString(), "change_owner");
            if (!hasAccess)
            {
                txt_owner_id.Enabled = false;
                imgsearch.Visible = false;
            }
            objSecurity = null;
        }
        catch
        {
            txt_owner_id.Enabled = false;
            imgsearch.Visible = false;
        }
    }

    protected void StartNextButton_Click(object sender, System.EventArgs e)
    {
    }

    protected void btnReport_Click(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// The hidden counter limits groupings to three. Each click raises it by one, builds the form
    /// for the new index and re-collects step 2. When the count reaches 3 the button is disabled.
    /// Example: count 2 becomes 3, form 3 is built and the button is greyed. A non-numeric counter
    /// throws, and there is no catch here.
    /// </summary>
    protected void btnAddGrouping_click(object sender, EventArgs e)
    {
        if ((Convert.ToInt32(this.hiddenGroupCnt.Value) + 1) <= 3)
        {
            this.hiddenGroupCnt.Value = Convert.ToString(Convert.ToInt32(this.hiddenGroupCnt.Value) + 1);
            createGroupingForm(Convert.ToInt32(this.hiddenGroupCnt.Value));
            collect_step_values(2);
            if (Convert.ToInt32(this.hiddenGroupCnt.Value) == 3)
            {
                this.lblAddGrouping.ForeColor = System.Drawing.Color.LightGray;
                this.btnAddGrouping.Enabled = false;
            }
        }
    }

    protected void btnSaveRep_start_Click(object sender, ImageClickEventArgs e)
    {
        // Values of the active step are collected before saving so unsubmitted edits on that step
        // are included.
        collect_step_values(wz_Report.ActiveStepIndex);
        if (SaveData())
        {
            lblMessage.Text = "Data inserted successfully";
            EventArgs ev = new EventArgs();
            wz_Report_CancelButtonClick(sender, ev);
        }
    }

    protected void btnSaveRep_step_Click(object sender, ImageClickEventArgs e)
    {
        collect_step_values(wz_Report.ActiveStepIndex);
        if (SaveData())
        {
            lblMessage.Text = "Data inserted successfully";
            EventArgs ev = new EventArgs();
            wz_Report_CancelButtonClick(sender, ev);
        }
    }

    [System.Web.Services.WebMethod]
    [System.Web.Script.Services.ScriptMethod]
    public static string GetDynamicContent(string contextKey)
    {
        return null;
    }

    private bool validateFields()
    {
        try
        {
            if (cmbObjects.SelectedValue == "")
            {
                lblFieldsMsg1.Text = "Please select a table/query from the list";
                return false;
            }

            if (lstSelectedFields1.Items.Count == 0)
            {
                lblFieldsMsg1.Text = "Please select one or more fields from the list";
                return false;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("validateFields : Error : " + ex.Message);
        }
        return true;
    }

    /// <summary>
    /// Validates, collects the active step, and saves once before the switch for every item except
    /// Save As. Preview, export and email items then move to step 6 and generate the report; export
    /// always uses "XLS". Save, Print and Close only leave through the cancel handler. An item text
    /// not listed is still saved but does nothing more. Exceptions are logged.
    /// </summary>
    protected void mnuOptions_MenuItemClick(object sender, MenuEventArgs e)
    {
        try
        {
            if (!validateFields())
            {
                return;
            }

            collect_step_values(wz_Report.ActiveStepIndex);

            // Save As is kept out of this save because it must clear IsEdit and set hiddenTmp
            // first. Saving here would run SaveData with the edit state still set.
            if (e.Item.Text != "Save As")
            {
                if (!SaveData())
                {
                    return;
                }
            }

            switch (e.Item.Text)
            {
                case "Save":
                    wz_Report_CancelButtonClick(sender, e);
                    break;

                case "Save As":
                    IsEdit = false;
                    hiddenTmp.Value = "SaveAs";
                    if (!SaveData())
                    {
                        return;
                    }
                    wz_Report_CancelButtonClick(sender, e);
                    break;

                case "Save & Preview":
                    // Step index 6 is the same target used by every preview and export path in
                    // this class.
                    wz_Report.ActiveStepIndex = 6;
                    generateReport(false, "");
                    break;

                case "Save & Print":
                    wz_Report_CancelButtonClick(sender, e);
                    break;

                case "Save & Export":
                    wz_Report.ActiveStepIndex = 6;
                    generateReport(true, "XLS");
                    break;

                case "Save & Email":
                    wz_Report.ActiveStepIndex = 6;
                    generateReport(false, "");
                    wz_Report_CancelButtonClick(sender, e);
                    break;

                case "Save & Close":
                    wz_Report_CancelButtonClick(sender, e);
                    break;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("mnuOptions_MenuItemClick : Error : " + ex.Message);
        }
    }

    protected void btnPreview_Click(object sender, EventArgs e)
    {
        try
        {
            collect_step_values(wz_Report.ActiveStepIndex);
            wz_Report.ActiveStepIndex = 6;
            generateReport(false, "");
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("btnPreview_Click : Error : " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike the other export paths, this one does not validate or collect step values. It exports
    /// with the format currently selected in ddlExport.
    /// </summary>
    protected void lnkExport_Click(object sender, EventArgs e)
    {
        try
        {
            wz_Report.ActiveStepIndex = 6;
            generateReport(true, ddlExport.SelectedItem.Value);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("lnkExport_Click : Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Acts only when the query has action=1. With Vmode present, it redirects to the wizard in
    /// view mode for the report given by ID. Otherwise it redirects to a new-report wizard only
    /// when PK is absent. A request without a referrer, or without ID, throws before any redirect
    /// and is only logged.
    /// </summary>
    private void IsActionMode()
    {
        try
        {
            if (Request.QueryString["action"] != null && Request.QueryString["action"].ToString() == "1")
            {
                System.Collections.Specialized.NameValueCollection nvcol = HttpUtility.ParseQueryString(Request.UrlReferrer.Query);
                string pgs_id = nvcol["pgs_id"];
                string mn = nvcol["mn"];
                string PK = Request.QueryString["ID"].ToString();
                string test = nvcol["test"];

                if (Request.QueryString["Vmode"] != null)
                {
                    string strURL = "ReportWizard_New.aspx?pgs_id=ps_report&mn=45&PK=" + PK + "&vmode=1";
                    Response.Redirect(strURL);
                }
                else
                {
                    if (Request.QueryString["PK"] == null)
                    {
                        Response.Redirect(

"ReportWizard_New.aspx?mn=45&pgs_id=ps_report");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("IsActionMode : Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Same flow as the menu's export items, except the export format is taken from the clicked
    /// item's Value and nothing is saved first.
    /// </summary>
    protected void mnuExportoptions_MenuItemClick(object sender, MenuEventArgs e)
    {
        try
        {
            if (!validateFields())
            {
                return;
            }
            collect_step_values(wz_Report.ActiveStepIndex);
            wz_Report.ActiveStepIndex = 6;
            generateReport(true, e.Item.Value);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("mnuExportoptions_MenuItemClick : Error: " + ex.Message);
        }
    }

    protected void btnExport_Click(object sender, ImageClickEventArgs e)
    {
        try
        {
            collect_step_values(wz_Report.ActiveStepIndex);
            wz_Report.ActiveStepIndex = 6;
            generateReport(true, "XLS");
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("btnExport_Click : Error : " + ex.Message);
        }
    }

    /// <summary>
    /// Appends to dtInput one row for each sy_acr_mem member of the fixed list with mem_value1
    /// 'true' whose mem_id is not already an object_id in dtInput, sorted by mem_name. dtInput must
    /// have object_id and object_name columns. Example: existing ids A and B build "'A','B'",
    /// giving "mem_id not in ('A','B')". A null or empty dtInput adds no exclusion; if dtInput is
    /// null and defaults exist, NewRow throws and the error is logged.
    /// </summary>
    private void AddDefaultObjects(ref DataTable dtInput)
    {
        HDDatabase objDB = new HDDatabase();
        try
        {
            string aflist = "";
            if (dtInput != null)
            {
                foreach (DataRow dr in dtInput.Rows)
                {
                    aflist += "'" + dr["object_id"].ToString().Replace("'", "''") + "',";
                }
                if (aflist.EndsWith(","))
                {
                    aflist = aflist.TrimEnd(',');
                }
            }
            string strsql = "select mem_id,mem_name from sy_acr_mem where acr_id = '1b8bcdd101823723' and mem_value1 = 'true'" + (aflist != "" ? " and mem_id not in (" + aflist + ")" : "") + " order by mem_name";
            DataTable dt = objDB.GetDataTable(strsql);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow drow in dt.Rows)
                {
                    DataRow drnew;
                    drnew = dtInput.NewRow();
                    drnew["object_name"] = drow["mem_name"].ToString();
                    drnew["object_id"] = drow["mem_id"].ToString();
                    dtInput.Rows.Add(drnew);
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : AddDefaultObjects : " + ex.Message);
        }
        finally
        {
            objDB = null;
        }
    }

    private string wrapItAsMessage(string msg, bool isError)
    {
        // msg is inserted without encoding, so any markup in it is rendered as HTML.
        return "<div class=\"" + ((isError) ? "mbErrorMessage" : "mbMessage") + "\">" + msg + "</div>";
    }

    /// <summary>
    /// Loads filter choices only for selections prefixed "OBJECT@" (any case). One batch returns
    /// the object's page controls and the condition members into dsRptSrcFlt. The field list is
    /// then filled, sorted by control_name, with audit and key columns skipped after a blank
    /// placeholder. The condition list is filled sorted by mem_seq. No selection returns at once; a
    /// blank value clears the lists and the value box. Any other value only clears the message and
    /// leaves dsRptSrcFlt as it was.
    /// </summary>
    private void FillSourceFilterFields()
    {
        string strSqlSrcFlt = string.Empty;
        try
        {
            if (cmbObjects.SelectedIndex == -1)
                return;

            if (cmbObjects.SelectedValue.Trim() == "")
            {
                cmdColumn_Name.Items.Clear();
                txtValue.Text = "";
                cmbCondition.Items.Clear();
                return;
            }

            this.lblSrcFilMsg.Text = "";
            if (cmbObjects.SelectedValue.ToUpper().StartsWith("OBJECT@"))
            {
                // Takes the text after the first "@". Example: "OBJECT@orders" gives "orders".
                string strTblNm = cmbObjects.SelectedValue.ToString().Substring(cmbObjects.SelectedValue.IndexOf("@") + 1);
                strSqlSrcFlt = "SELECT * from sy_pg_ctr where page_id = (SELECT af_row_id from sy_pg where object_id = '" + strTblNm.Replace("'", "''") + "')";
                // The second statement becomes Tables[1], which getCondition and the JSON builders
                // use to resolve condition ids.
                strSqlSrcFlt += ";select * from sy_acr_mem where acr_id='3123fa00e7b08e2B';";

                this.dsRptSrcFlt = hdd.GetDataset(strSqlSrcFlt);

                txtValue.Text = "";
                cmbCondition.Items.Clear();
                cmdColumn_Name.Items.Clear();
                cmdColumn_Name.Items.Add(new ListItem("--Select a field--", ""));
                foreach (DataRow dr in dsRptSrcFlt.Tables[0].Select("", "control_name asc"))
                {
                    string sCtrlId = dr["control_id"].ToString().ToLower();
                    // System-maintained columns are not offered as filter fields.
                    if ((sCtrlId != "created_by") && (sCtrlId != "created_at") && (sCtrlId != "modified_at")
                        && (sCtrlId != "modified_by") && (sCtrlId != "owner_id") && (sCtrlId != "af_row_id"))
                    {
                        ListItem li = new ListItem(dr["control_name"].ToString(), dr["af_row_id"].ToString());
                        this.cmdColumn_Name.Items.Add(li);
                    }
                }
                foreach (DataRow dr in dsRptSrcFlt.Tables[1].Select("", "mem_seq asc"))
                {
                    ListItem li = new ListItem(dr["mem_name"].ToString(), dr["mem_id"].ToString());
                    this.cmbCondition.Items.Add(li);
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : FillSourceFilterFields : " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds dt from the JSON in hfFilterTable, a comma-separated list of objects wrapped here
    /// as {"a":[...]} for the converter. Sequence is renumbered 1, 2, … in incoming order. DA and
    /// DT fields, found through dsRptSrcFlt table 0, are stored as invariant dates. Rows already in
    /// dt that are absent from the JSON are dropped because dt is cleared first. dsRptSrcFlt must
    /// already be loaded.
    /// </summary>
    private void getSourceFilter(DataTable dt)
    {
        Localization l = new Localization();
        DataTable dtIncomingFilter = new DataTable();
        DataTable dtTemp = new DataTable();
        bool isDate = false;
        string ctrltype = "";
        try
        {
            string _filter = this.hfFilterTable.Value.ToString();
            _filter = "{\"a\":[ " + _filter + " ]}";
            dtIncomingFilter = JsonFunctions.JsonFunctions.JsonToDataTable(_filter);

            if (dt.Rows.Count > 0)
            {
                dtTemp = dt.Copy();
                dt.Clear();
                int sno = 0;
                foreach (DataRow drAdd in dtIncomingFilter.Rows)
                {
                    DataRow[] drCtrl = this.dsRptSrcFlt.Tables[0].Select("af_row_id='" + drAdd["fldid"].ToString().Replace("'", "''") + "'");
                    ctrltype = drCtrl.Length > 0 ? drCtrl[0]["control_attrib_type"].ToString() : "";
                    isDate = (ctrltype == "DA" || ctrltype == "DT");
                    // Matches on field, condition and the raw incoming value. A stored date in
                    // invariant form may not equal the raw input, and then a new row is made
                    // instead of reusing the old one.
                    DataRow[] foundExist = dtTemp.Select("field='" + drAdd["fldid"].ToString().Replace("'", "''") + "' and condition='" + drAdd["cndid"].ToString() + "' and field_value='" + drAdd["val"].ToString().Replace("'", "''") + "'");
                    if (foundExist.Length > 0)
                    {
                        DataRow drUpd = foundExist[0];
                        sno++;
                        drUpd["sequence"] = sno;
                        drUpd["field"] = drAdd["fldid"].ToString();
                        drUpd["condition"] = drAdd["cndid"].ToString();
                        drUpd["field_value"] = (isDate) ? l.getInvariantDate(drAdd["val"].ToString()) : drAdd["val"].ToString();
                        // The updated row from the copy is imported with all its other columns,
                        // such as source_object, so those survive the rebuild.
                        dt.ImportRow(drUpd);
                    }
                    else
                    {
                        DataRow drAdd1 = dt.NewRow();
                        sno++;
                        drAdd1["sequence"] = sno;
                        drAdd1["field"] = drAdd["fldid"].ToString();
                        drAdd1["condition"] = drAdd["cndid"].ToString();
                        drAdd1["field_value"] = (isDate) ? l.getInvariantDate(drAdd["val"].ToString()) : drAdd["val"].ToString();
                        // New rows take their source object from the text after "@" in the current
                        // selection.
                        drAdd1["source_object"] = cmbObjects.SelectedValue.ToString().Substring(cmbObjects.SelectedValue.IndexOf("@") + 1);
                        dt.Rows.Add(drAdd1);
                    }
                }
            }
            else
            {
                if (dtIncomingFilter != null && dtIncomingFilter.Rows.Count > 0)
                {
                    int sno = 0;
                    foreach (DataRow drAdd in dtIncomingFilter.Rows)
                    {
                        DataRow[] drCtrl = this.dsRptSrcFlt.Tables[0].Select("af_row_id='" + drAdd["fldid"].ToString().Replace("'", "''") + "'");
                        ctrltype = drCtrl.Length > 0 ? drCtrl[0]["control_attrib_type"].ToString() : "";
                        isDate = (ctrltype == "DA" || ctrltype == "DT");
                        DataRow drAdd1 = dt.NewRow();
                        sno++;
                        drAdd1["sequence"] = sno;
                        drAdd1["field"] = drAdd["fldid"].ToString();
                        drAdd1["condition"] = drAdd["cndid"].ToString();
                        drAdd1["field_value"] = (isDate) ? l.getInvariantDate(drAdd["val"].ToString()) : drAdd["val"].ToString();
                        drAdd1["source_object"] = cmbObjects.SelectedValue.ToString().Substring(cmbObjects.SelectedValue.IndexOf("@") + 1);
                        dt.Rows.Add(drAdd1);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : getSourceFilter : " + ex.Message);
        }
        finally
        {
            l = null;
            dtTemp.Dispose();
            dtIncomingFilter.Dispose();
        }
    }

    /// <summary>
    /// Turns filter rows, sorted by sequence, into comma-separated JSON objects without brackets,
    /// the same shape getSourceFilter reads back. Each object carries fld (control name), fldid,
    /// cnd (condition name), cndid, txt (display text) and val (raw value). For display,
    /// pipe-terminated lists are split, bound controls look up each value's text, and date types
    /// are formatted. Rows whose field is not in table 0 emit their raw ids.
    /// </summary>
    private string getSourceFilterInputData(DataTable dt)
    {
        security objSec = new security();
        BindControl bc = new BindControl();
        StringBuilder sbQuery = new StringBuilder();
        GenerateGrid objGrid = new GenerateGrid();
        ArrayList arrTmp = new ArrayList();
        string strField = string.Empty;

        try
        {
            foreach (DataRow dr in dt.Select("", "sequence"))
            {
                arrTmp.Clear();
                strField = dr["field_value"].ToString();
                // Only values that end in "|" are treated as lists; "a|b" stays a single value.
                if (strField.Contains("|") && strField.EndsWith("|"))
                {
                    strField = strField.TrimEnd('|');
                    arrTmp.AddRange(strField.Split('|'));
                }
                DataRow[] drFlds = this.dsRptSrcFlt.Tables[0].Select("af_row_id='" + dr["field"].ToString() + "'");
                if (drFlds.Length > 0)
                {
                    if (strField != "" && drFlds[0]["control_bind_id"].ToString() != "")
                    {
                        string sSelSql = bc.GetBindSql_forValue(drFlds[0]["control_bind_id"].ToString());
                        if (arrTmp.Count > 0)
                        {
                            strField = "";
                            foreach (string strTmp in arrTmp)
                            {
                                // The quoted value is appended directly to the bind SQL, so that
                                // SQL must end where a literal completes it. Looked-up texts are
                                // joined with ", ", and only whitespace is trimmed at the end.
                                strField += hdd.GetColumnValue(sSelSql + "'" + strTmp.Replace("'", "''") + "'") + ", ";
                            }
                            strField = strField.Trim();
                        }
                        else
                        {
                            strField = hdd.GetColumnValue(sSelSql + "'" + strField.Replace("'", "''") + "'");
                        }
                    }
                    // Date formatting runs on the display text, after any bind lookup.
                    if (drFlds[0]["control_attrib_type"].ToString() == "DA" || drFlds[0]["control_attrib_type"].ToString() == "DT")
                    {
                        strField = objGrid.manageDateTimeValues(drFlds[0]["control_attrib_type"].ToString().ToLower(), strField);
                    }
                    // Only unbound lists are joined here. Example: "a|b|" becomes "a, b, " and,
                    // after trimming, "a, b,".
                    if (arrTmp.Count > 0 && drFlds[0]["control_bind_id"].ToString() == "")
                    {
                        strField = "";
                        foreach (string strTmp in arrTmp)
                        {
                            strField += strTmp + ", ";
                        }
                        strField = strField.Trim();
                    }
                    DataRow[] drCnd = this.dsRptSrcFlt.Tables[1].Select("mem_id='" + dr["condition"].ToString() + "'");
                    sbQuery.Append("{\"fld\":\"" + drFlds[0]["control_name"].ToString() + "\""
                                 + ",\"fldid\":\"" + dr["field"].ToString() + "\""
                                 + ",\"cnd\":\"" + (drCnd.Length > 0 ? drCnd[0]["mem_name"].ToString() : dr["condition"].ToString()) + "\""
                                 + ",\"cndid\":\"" + dr["condition"].ToString() + "\""
                                 + ",\"txt\":\"" + objSec.encodeForJs(strField) + "\""
                                 + ",\"val\":\"" + objSec.encodeForJs(dr["field_value"].ToString()) + "\"}" + ",");
                }
                else
                {
                    sbQuery.Append("{\"fld\":\"" + objSec.encodeForJs(dr["field"].ToString()) + "\""
                                 + ",\"fldid\":\"" + dr["field"].ToString() + "\""
                                 + ",\"cnd\":\"" + dr["condition"].ToString() + "\""
                                 + ",\"cndid\":\"" + dr["condition"].ToString() + "\""
                                 + ",\"txt\":\"" + objSec.encodeForJs(strField) + "\""
                                 + ",\"val\":\"" + objSec.encodeForJs(dr["field_value"].ToString()) + "\"}" + ",");
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : getSourceFilterInputData : " + ex.Message);
        }
        finally
        {
            bc = null;
            objGrid = null;
            strField = string.Empty;
            arrTmp = null;
        }
        return sbQuery.ToString().TrimEnd(',');
    }

    /// <summary>
    /// Builds " where …;" for sTableName from the report's source filters. The rows go through
    /// getSourceFilterInputData and back through the JSON converter, so they arrive in sequence
    /// order. One filter is used directly. Several filters are placed into the user's
    /// source_filter_grouping expression, whose numbers refer to the filter sequence. No filters
    /// gives "1=1".
    /// </summary>
    private string getWhereCondForObj(string sTableName)
    {
        string sWhereCond = string.Empty;
        string sCond = string.Empty;
        DataTable dtIncomingFilter = new DataTable();
        try
        {
            if (dsReport.Tables.Contains("p_report_source_filter") && dsReport.Tables["p_report_source_filter"].Rows.Count > 0)
            {
                string _filter = getSourceFilterInputData(dsReport.Tables["p_report_source_filter"]);
                _filter = "{\"a\":[ " + _filter + " ]}";
                dtIncomingFilter = JsonFunctions.JsonFunctions.JsonToDataTable(_filter);
                if (dtIncomingFilter != null && dtIncomingFilter.Rows.Count > 0)
                {
                    if (dtIncomingFilter.Rows.Count > 1)
                    {
                        sWhereCond = dsReport.Tables["p_sy_report"].Rows[0]["source_filter_grouping"].ToString();
                        // Lowercases the expression and pads the operators so numbers are
                        // separated from them. Example: "(1 AND 2) OR 3" becomes "(1  and  2)  or
                        // 3".
                        sWhereCond = sWhereCond.ToLower().Replace("and", " and ").Replace("or", " or ");
                        // Each number next to a space becomes a $n placeholder. Continuing the
                        // example: "($1 and $2)  or $3".
                        for (int i = 1; i <= dtIncomingFilter.Rows.Count; i++)
                        {
                            sWhereCond = sWhereCond.Replace(Convert.ToString(i) + " ", "$" + Convert.ToString(i)).Replace(" " + Convert.ToString(i), "$" + Convert.ToString(i));
                        }
                        int sno = 0;
                        foreach (DataRow dr in dtIncomingFilter.Rows)
                        {
                            sno++;
                            sCond = getCondition(dr["cndid"].ToString(), dr["fldid"].ToString(), dr["val"].ToString(), sTableName, this.dsRptSrcFlt);
                            // Placeholder n receives the condition for the n-th row, which lines
                            // up with the grouping numbers because the rows are in sequence order.
                            sWhereCond = sWhereCond.Replace("$" + Convert.ToString(sno), sCond);
                        }
                    }
                    else
                    {
                        sWhereCond = getCondition(dtIncomingFilter.Rows[0]["cndid"].ToString(), dtIncomingFilter.Rows[0]["fldid"].ToString(), dtIncomingFilter.Rows[0]["val"].ToString(), sTableName, this.dsRptSrcFlt);
                    }
                }
                else
                {
                    sWhereCond = "1=1";
                }
            }
            else
            {
                sWhereCond = "1=1";
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : getWhereCondForObj : " + ex.Message);
        }
        finally
        {
            sCond = string.Empty;
            dtIncomingFilter.Dispose();
        }
        return " where " + sWhereCond + ";";
    }

    /// <summary>
    /// Builds one SQL predicate for a field. The column is control_id from dsRptSrcFlt table 0, and
    /// the operator text is mem_value1 from table 1. A pipe-terminated value becomes a list.
    /// NULL/NNULL use only the operator. NEQ joins values with "and" and adds "or column is null".
    /// IN/NIN build a parenthesized list. Every other condition joins values with "or". A condition
    /// or field id not found makes Select()[0] throw; this is logged and an empty string is
    /// returned. Example: default "=" with "x|y|" gives "([t].[c] = 'x' or [t].[c] = 'y')".
    /// </summary>
    private string getCondition(string sCondId, string sFldId, string sVal, string sTableName, DataSet dsRptSrcFlt)
    {
        string rtnWhrCond = "";
        ArrayList arrSearch = new ArrayList();
        try
        {
            if (sVal.Contains("|") && sVal.EndsWith("|"))
            {
                sVal = sVal.TrimEnd('|');
                arrSearch.AddRange(sVal.Split('|'));
            }
            DataRow drRptSrcCnd = dsRptSrcFlt.Tables[1].Select("mem_id='" + sCondId + "'")[0];
            DataRow drRptSrcCtrl = dsRptSrcFlt.Tables[0].Select("af_row_id='" + sFldId + "'")[0];
            switch (sCondId)
            {
                case "NULL":
                case "NNULL":
                    // These operators take no value, so sVal is ignored.
                    rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'","''") + "] " + drRptSrcCnd["mem_value1"].ToString();
                    break;
                case "NEQ":
                    if (arrSearch.Count > 0)
                    {
                        foreach (string strVal in arrSearch)
                        {
                            rtnWhrCond += "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + strVal.Replace("'", "''") + "' and ";
                        }
                        // Cutting the trailing "and " leaves a space before the appended "or".
                        // Because AND binds first, "(c <> 'x' and c <> 'y' or c is null)" means
                        // both values differ, or c is null.
                        rtnWhrCond = rtnWhrCond.Substring(0, rtnWhrCond.Length - 4);
                        rtnWhrCond = rtnWhrCond + "or [" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] is null";
                    }
                    else
                    {
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + sVal.Replace("'", "''") + "' or [" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] is null";
                    }
                    rtnWhrCond = "(" + rtnWhrCond + ")";
                    break;
                case "IN":
                    if (arrSearch.Count > 0)
                    {
                        foreach (string strVal in arrSearch)
                        {
                            rtnWhrCond += "'" + strVal.Replace("'", "''") + "',";
                        }
                        rtnWhrCond = rtnWhrCond.TrimEnd(',');
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " (" + rtnWhrCond + ")";
                    }
                    else
                    {
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + sVal.Replace("'", "''") + "'";
                    }
                    break;
                case "NIN":
                    if (arrSearch.Count > 0)
                    {
                        foreach (string strVal in arrSearch)
                        {
                            rtnWhrCond += "'" + strVal.Replace("'", "''") + "',";
                        }
                        rtnWhrCond = rtnWhrCond.TrimEnd(',');
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " (" + rtnWhrCond + ")";
                    }
                    else
                    {
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + sVal.Replace("'", "''") + "'";
                    }
                    break;
                default:
                    if (arrSearch.Count > 0)
                    {
                        foreach (string strVal in arrSearch)
                        {
                            rtnWhrCond += "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + strVal.Replace("'", "''") + "' or ";
                        }
                        // Cuts the trailing " or " (four characters) before wrapping the
                        // alternatives in parentheses.
                        rtnWhrCond = "(" + rtnWhrCond.Substring(0, rtnWhrCond.Length - 4) + ")";
                    }
                    else
                    {
                        rtnWhrCond = "[" + sTableName + "].[" + drRptSrcCtrl["control_id"].ToString().Replace("'", "''") + "] " + drRptSrcCnd["mem_value1"].ToString() + " '" + sVal.Replace("'", "''") + "'";
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : getCondition : " + ex.Message);
        }
        finally
        {
            arrSearch = null;
        }
        return rtnWhrCond;
    }
}
