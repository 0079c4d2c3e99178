/*
 * Runs the server side of a compose-and-send email page for a signed-in user. The page can also be
 * opened from a record page whose query string carries PK, pgs_id, CnID and sometimes MK. On every
 * request Page_Load checks the session and loads the dsEmail data set: the page set's page
 * information, the user's newest email settings row, a fixed fallback sender row and the page
 * set's object rows. On first load it fills From, BCC, the signature and, for a record page, the
 * To and Related To boxes. A Send click runs SendEmail, which checks the attachment and, for a
 * record page, matches the typed To name against the record table to find the address. It writes
 * an sy_emails row before sending and updates its status afterwards; on success it adds a notes
 * record and stores the attachment as a document.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Net.Security;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Management;
using System.Drawing.Imaging;

public partial class Default2 : System.Web.UI.Page
{
    private string strfrmEmailID = "";
    private string strMessage = "";
    /// <summary>
    /// Reloaded by Page_Load on every request, postbacks included. LoadRelatedTo and the send path
    /// read it, so they depend on Page_Load having run earlier in the same request. The tables
    /// added here are my_email_settings, DefaultFromEmail and Objects; any other table, such as
    /// PageKeys, comes from the set returned by the page-info loader.
    /// </summary>
    DataSet dsEmail = new DataSet();
    /// <summary>
    /// Holds the record column that stores the email address, taken from the CnID query value after
    /// SafeIdentifier. Page_Load sets it only when PK, pgs_id and CnID are all present, and
    /// otherwise it stays empty. Page_Load runs before any button click handler, so ValidateEmailID
    /// sees the value set earlier in the same request when it splices it into its SQL.
    /// </summary>
    private string strEmailField = "";
    private string strToAddress = "";

    /// <summary>
    /// ASP.NET accepts a Theme assignment only in PreInit or earlier and throws if it is set later
    /// in the page life cycle. The theme name comes from the session; when none is stored, the page
    /// keeps whatever theme it is configured with.
    /// </summary>
    protected void Page_PreInit(object sender, EventArgs e)
    {
        if (Session["Theme"] != null)
            Theme = Session["Theme"].ToString();
        Title = "BrineFen";
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        // Both session checks send the user to the session-expiry URL. Response.Redirect(string)
        // ends the response, so the ToString call on the second check runs only when the session
        // value is not null.
        security objSecurity = new security();
        if (Session["userid"] == null)
            Response.Redirect(objSecurity.SessionExpiryURL);

        if (Session["userid"].ToString() == "")
            Response.Redirect(objSecurity.SessionExpiryURL);

        // Runs on first load only: wires client-side onclick handlers to the CC, BCC and
        // attachment toggle links, passing each the ids of its panel, link and input, and calls
        // UpdateRelatedTo on the client when the To box loses focus. ReEnableButtons adds the
        // change handlers that pair with the disabled Send buttons.
        if (!Page.IsPostBack)
        {
            DynamicDisplayI objdisp = new DynamicDisplayI();
            objdisp.setAttribute(lnkCC.Attributes, "onclick", "javascript:ShowHidePanel('tblCC','lnkCC','CC','txtCC');");
            objdisp.setAttribute(lnkBCC.Attributes, "onclick", "javascript:ShowHidePanel('tblBCC','lnkBCC','BCC','txtBCC');");
            objdisp.setAttribute(lnkAttach.Attributes, "onclick", "javascript:ShowHidePanel('tblAttachments','lnkAttach','','FileUpload1');");
            objdisp.setAttribute(txtTo.Attributes,"onblur","javascript:UpdateRelatedTo();");
            ReEnableButtons();
            objdisp = null;
        }

        // Reloaded on postbacks too, because the send path reads the Objects table for notes and
        // the settings tables are not kept between requests.
        dsEmail = GetEmailPageData();
        string strDestURL = Navigator.getURL(HttpContext.Current.Request.Url.ToString());

        // First-load defaults, in an order that matters. CanShowBCC sets the CanshowBCC field that
        // LoadBCCDefaultValue checks, so it must run first. LoadRelatedTo fills To and Related To
        // only here, so text the user edits is not overwritten on postback.
        if (!Page.IsPostBack)
        {
            HidePanels();
            if (CanShowBCC(dsEmail))
            {
                lnkBCC.Visible = true;
                LoadBCCDefaultValue(dsEmail); //Preload value

            }
            SetFromEmailID(dsEmail);
            LoadDefaultSignature(dsEmail);
            LoadRelatedTo();
        }

        // The lookup icon stays visible only when PK, pgs_id and CnID are all present; if any one
        // of them is missing, it is hidden.
        if (Request.QueryString != null)
        {
            if (Request.QueryString["PK"] != null)
            {
                if (Request.QueryString["pgs_id"] != null && Request.QueryString["CnID"] != null)
                {
                    string pk = Request.QueryString["PK"].ToString();
                    string pagesetid = Request.QueryString["pgs_id"].ToString();
                    strEmailField = SafeIdentifier(Request.QueryString["CnID"].ToString());
                    // JavaScriptStringEncode escapes quotes and backslashes, so pk and pagesetid
                    // stay inside their single-quoted script arguments. strEmailField is passed as
                    // is because SafeIdentifier has already reduced it to letters, digits and
                    // underscores.
                    imgsearch.Attributes.Add("onclick", "javascript:OpenLookup('hfTo','txtTo','" + strEmailField + "','" + HttpUtility.JavaScriptStringEncode(pk) + "','" + HttpUtility.JavaScriptStringEncode(pagesetid) + "');");
                }
                else
                {
                    imgsearch.Visible = false;
                }
            }
            else
            {
                imgsearch.Visible = false;
            }
        }
        else
        {
            imgsearch.Visible = false;
        }
         
    }

    /// <summary>
    /// Removes every character outside A–Z, a–z, 0–9 and underscore, so the result can be placed
    /// directly into SQL as a column name. For example, "email-id 2" becomes "emailid2". A value
    /// with no allowed characters becomes an empty string.
    /// </summary>
    private string SafeIdentifier(string identifier)
    {
        return System.Text.RegularExpressions.Regex.Replace(identifier, "[^A-Za-z0-9_]", "");
    }

    /// <summary>
    /// Builds the page's data set, but only when user_afrowid is in the session; otherwise it
    /// returns an empty DataSet. If any query throws, the error is logged and the set is returned
    /// with whatever tables were added before the failure. Callers test for each table by name
    /// rather than assuming all are present.
    /// </summary>
    private DataSet GetEmailPageData()
    { 
        DataSet ds = new DataSet();
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (Session["user_afrowid"] != null)
            {
                string pagesetid = "";
                if (Request.QueryString["pgs_id"] != null)
                {
                    // pgs_id is optional. When it is missing, pagesetid stays "" and is still
                    // passed to the page-info loader and to the Objects query.
                    pagesetid = Request.QueryString["pgs_id"].ToString();
                }

                PageInfoLoad objPLoad = new PageInfoLoad();
                ds = objPLoad.GetPageSetPageCtrlInfo(pagesetid);
            
                // The newest settings row comes first, and every reader of my_email_settings uses
                // only Rows[0], so older rows for the same owner are ignored.
                string strsql = "select * from sy_my_email_settings where owner_id = '"+Session["user_afrowid"].ToString()+"' order by modified_at desc";
                DataTable dt = objHD.GetDataTable(strsql, "my_email_settings");
                if (dt != null)
                {
                    // A DataTable can belong to only one DataSet, and adding one that already has
                    // an owner throws. The copy is detached, so it can be added here whatever the
                    // helper returned.
                    ds.Tables.Add(dt.Copy());
                }

                // Reads one fixed sy_acr_mem row under the name DefaultFromEmail. SetFromEmailID
                // uses mem_value1 from it as the sender address and mem_value2 as the display name
                // when the user has no usable settings address.
                strsql = "select * From sy_acr_mem where af_row_id = '5fa71c28f7a6518a'";
                dt = objHD.GetDataTable(strsql, "DefaultFromEmail");
                if (dt != null)
                {
                    ds.Tables.Add(dt.Copy());
                }

                // Lists the object rows joined to this page set through sy_pgs_mem. Row 0 supplies
                // af_row_id for CreateNotesRecord and associate_notes for CanAddNotes. Single
                // quotes in pagesetid are doubled to keep the SQL literal intact.
                strsql = "select * from sy_obj A, sy_pgs B, sy_pgs_mem C where B.af_row_id = C.pageset_id and C.object_id = A.object_id and B.pageset_id = '" + pagesetid.Replace("'", "''") + "'";
                dt = objHD.GetDataTable(strsql, "Objects");
                if (dt != null)
                {
                    ds.Tables.Add(dt.Copy());
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : GetEmailPageData : " + ex.Message);
        }
        finally
        {
            objHD = null;
        }

        return ds; 
    }

    #region SetFromId and To, CTrl enabling/Diabling etc
    /// <summary>
    /// Reads enable_bcc from the newest settings row. A blank value gives false. Convert.ToBoolean
    /// accepts "True" or "False" in any case, and any other text throws a FormatException, which is
    /// logged and leaves the result false. The result is also stored in CanshowBCC, but only when
    /// the settings table exists.
    /// </summary>
    private bool CanShowBCC(DataSet ds)
    {
        bool strReturnClause = false;
        try
        {
            if (ds.Tables.Count > 0 && ds.Tables["my_email_settings"] != null)
            {
                DataTable dt = ds.Tables["my_email_settings"];
                if (dt.Rows.Count > 0)
                {
                    strReturnClause = (dt.Rows[0]["enable_bcc"].ToString().Trim() != "") ? Convert.ToBoolean(dt.Rows[0]["enable_bcc"].ToString()) : false;
                }
                CanshowBCC = strReturnClause;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : CanShowBCC :" + ex.Message);
        }
        return strReturnClause;
    }
    /// <summary>
    /// Per-request flag written by CanShowBCC and read by LoadBCCDefaultValue. It is false unless
    /// CanShowBCC ran earlier in the same request and found BCC enabled.
    /// </summary>
    private bool CanshowBCC = false;
    /// <summary>
    /// Prefills BCC with the same settings address that SetFromEmailID puts in From. It does
    /// nothing unless CanshowBCC is set, the settings table has a row and that row's email is not
    /// blank.
    /// </summary>
    private void LoadBCCDefaultValue(DataSet ds) //Preload the default value in bcc
    {
        DynamicDisplayI objDyn = new DynamicDisplayI();
        try
        {
            if (CanshowBCC && ds != null && ds.Tables.Count > 0 && ds.Tables["my_email_settings"] != null)
            {
                DataTable dt = ds.Tables["my_email_settings"];
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["email"].ToString().Trim() != "")
                    {
                        txtBCC.Text = dt.Rows[0]["email"].ToString();
                        strfrmEmailID = dt.Rows[0]["email"].ToString();
                    }
                }
            }
        }
        catch(Exception ex)
        {
            LogWriter.WriteLog("Error : LoadBCCDefaultValue : "+ ex.Message);
        }
    }
    /// <summary>
    /// Picks the sender in two steps. First, the newest settings row's email is used, prefixed by
    /// display_name when present. Second, if that email is blank or there are no settings rows, the
    /// DefaultFromEmail row is used instead. If the my_email_settings table is absent altogether,
    /// From is left unchanged.
    /// </summary>
    private void SetFromEmailID(DataSet ds) // set the default Email id in the From Address
    {
        try
        {
            if (ds != null && ds.Tables.Count > 0 && ds.Tables["my_email_settings"] != null)
            {
                DataTable dt = ds.Tables["my_email_settings"];
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["email"].ToString().Trim() != "")
                    {
                        txtFrom.Text = dt.Rows[0]["email"].ToString();

                        if (dt.Rows[0]["display_name"].ToString().Trim() != "")
                        {
                            // The display name and address are joined with no space. For example,
                            // display name N and address A give "N<A>", the same form SendEmail
                            // and LogEmail use for To.
                            txtFrom.Text = dt.Rows[0]["display_name"].ToString() + "<" + txtFrom.Text + ">";
                        }
                    }
                    else if (ds.Tables["DefaultFromEmail"] != null)
                    {
                        // Fallback for a settings row whose email is blank. It builds From from
                        // mem_value1, prefixed by mem_value2 in angle-bracket form when mem_value2
                        // is not blank.
                        DataTable dt1 = ds.Tables["DefaultFromEmail"];
                        if (dt1.Rows.Count > 0)
                        {
                            txtFrom.Text = dt1.Rows[0]["mem_value1"].ToString();
                            if (dt1.Rows[0]["mem_value2"].ToString().Trim() != "")
                            {
                                txtFrom.Text = dt1.Rows[0]["mem_value2"].ToString() + "<" + txtFrom.Text + ">";
                            }
                        }
                    }
                }
                else if (ds.Tables["DefaultFromEmail"] != null)
                {
                    // Same fallback as above, used when the settings table exists but has no rows.
                    DataTable dt1 = ds.Tables["DefaultFromEmail"];
                    if (dt1.Rows.Count > 0)
                    {
                        txtFrom.Text = dt1.Rows[0]["mem_value1"].ToString();
                        if (dt1.Rows[0]["mem_value2"].ToString().Trim() != "")
                        {
                            txtFrom.Text = dt1.Rows[0]["mem_value2"].ToString() + "<" + txtFrom.Text + ">";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : SetFromEmailID :" + ex.Message);
        }
    }
    #endregion SetFromId and To

    #region Send EMail
    
    /// <summary>
    /// The top Send button, like btnSend_Click and btnSendTop_Click1, only calls SendEmail and
    /// discards its return value. Success or failure is reported to the user through lblmessage.
    /// </summary>
    protected void btnSendTop_Click(object sender, EventArgs e)
    {
        SendEmail();
    }

    /// <summary>
    /// Wraps the message in a div whose class marks it as an error or a normal message. msg is
    /// inserted as raw HTML, so callers pass any error or user text through HtmlEncode first and
    /// add only their own fixed image markup.
    /// </summary>
    string wrapItAsMessage(string msg, bool isError)
    {
        return "<div class=\"" + (isError ? "mbErrorMessage" : "mbMessage") + "\">" + msg + "</div>";
    }

    /// <summary>
    /// Validates the attachment type and size, then sends by one of two routes. With no pgs_id and
    /// no PK, it sends the typed addresses as they are. With a pgs_id, it resolves the To name
    /// against the record table, logs the email and sends it. On success it also creates a notes
    /// record and a document, then disables both Send buttons. Returns true only when the send
    /// helper returns "success".
    /// </summary>
    private bool SendEmail()
    {
        bool boolSendEmail = false;
        ScreenReader sc;
        sc = new ScreenReader();
        // The log key is made once up front, so LogEmail and the UpdateEmailLog call in finally
        // refer to the same value.
        string af_row_id = sc.getHashKey();
        string strstatus = "";
        string errormsg = "";
        string strmsg = "";
        string strBCC = "";
        bool boolLogged = false;
        try
        {
            // BCC text is sent only while the BCC panel is open, as reported by hfshowBCC. Text
            // left in a closed BCC box is ignored.
            if (CheckIfBCCExists())
            {
                strBCC = txtBCC.Text;
            }

            // The file-type check runs before the size check. Each failure sets an error message
            // and returns false early; the finally block still runs ReEnablePanels, so open panels
            // stay open.
            if (validFile())
            {
                if (ValidateAttachments())
                {
                    // Top-menu route: nothing is logged to sy_emails, no notes or document are
                    // created, and txtTo is used as typed rather than matched against a lookup
                    // table.
                    if (Request.QueryString["pgs_id"] == null) //From top menu
                    {
                        if (Request.QueryString["PK"] == null)
                        {
                            CommonFunctions objCommon = new CommonFunctions();
                            byte[] btAttachment = ConvertAttachmentToByte(FileUpload1);
                            string strbody = txtBody.Text;
                            string ret = objCommon.SendEmailBasedOnConfig(txtTo.Text, txtFrom.Text, false, txtSubject.Text, strbody, btAttachment, FileUpload1.FileName, txtCC.Text,strBCC);
                            if (ret == "success")
                            {
                                boolSendEmail = true;
                                strmsg = wrapItAsMessage("<img src=\"Images/tick5.gif\" alt=\"Success\"></img>&nbsp; Mail sent Successfully", false);
                            }
                            else
                            {
                                strmsg = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: " + HttpUtility.HtmlEncode(ret), true);
                            }
                            lblmessage.Text = strmsg;
                        }
                    }
                    else
                    {
                        // Record-page route. The page set id gives the record table and its first
                        // visible field, and ValidateEmailID matches the typed To text against
                        // that field.
                        string tablename = GetTableName(Request.QueryString["pgs_id"].ToString());
                        string firstfield = FirstFieldID(Request.QueryString["pgs_id"].ToString());
                        // On a match, ValidateEmailID also stores the matched address in hfTo,
                        // which the To address and the log row built below depend on.
                        if (ValidateEmailID(firstfield, tablename))
                        {
                            // Runs before LogEmail and the notes text, so the logged related_to
                            // value and the notes both show the name currently in To.
                            UpdateRelatedTo();
                            // The log row is written before sending. boolLogged controls whether
                            // finally updates its status, so a failed insert or update means no
                            // status update is attempted.
                            boolLogged = LogEmail(FileUpload1.FileName,af_row_id,strBCC);
                            byte[] btAttachment = ConvertAttachmentToByte(FileUpload1);
                            CommonFunctions objCommon = new CommonFunctions();
                            // The display name from the To box and the address from hfTo are sent
                            // in "name<address>" form.
                            string strToaddress = txtTo.Text + "<" + hfTo.Value + ">";
                            string strbody = txtBody.Text;
                            string ret = objCommon.SendEmailBasedOnConfig(strToaddress, txtFrom.Text, false, txtSubject.Text, strbody, btAttachment, FileUpload1.FileName, txtCC.Text,strBCC);
                            
                            if (ret == "success")
                            {
                                // Notes and the stored attachment are created only after a
                                // successful send; on failure the log keeps the error text
                                // instead.
                                CreateNotesRecord(Request.QueryString["PK"].ToString(), dsEmail, strBCC);
                                SaveAttachmentsinDocument(Request.QueryString["PK"].ToString());
                                boolSendEmail = true;
                                strmsg = wrapItAsMessage("<img src=\"Images/tick5.gif\" alt=\"Success\"></img>&nbsp; Mail sent Successfully", false);
                                // The disabled attribute blocks a second send of the same message.
                                // The onchange handlers from ReEnableButtons call the client
                                // script that re-enables the buttons once a field changes.
                                btnSend.Attributes.Add("disabled", "true");
                                btnSendTop.Attributes.Add("disabled", "true");
                                strstatus = "Mail Sent Successfully";
                                errormsg = "";
                            }
                            else
                            {
                                strmsg = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: " + HttpUtility.HtmlEncode(ret), true);
                                strstatus = "Mail Not Sent";
                                errormsg = ret;
                            }
                            strMessage = ret;
                            lblmessage.Text = strmsg;
                        }
                        else
                        {
                            // No row in the record table has a first-field value equal to the
                            // typed To text, so nothing is logged or sent.
                            lblmessage.Text = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: " + HttpUtility.HtmlEncode(txtTo.Text) + " does not exits in To Lookup", true);
                            return false;
                        }
                    }
                }
                else
                {
                    lblmessage.Text = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: Exceeded the file attachment size limit of 4 MB", true);
                    return false;
                }
            }
            else
            {
                lblmessage.Text = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: Attached file type not supported", true);
                return false;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : SendEmail :" + ex.Message);
            lblmessage.Text = wrapItAsMessage("<img src=\"Images/error.gif\" alt=\"Error\"></img>&nbsp; Error: " + HttpUtility.HtmlEncode(ex.Message), true);
        }
        finally
        {
            // Updates the log whether the send succeeded, failed or threw, as long as the log row
            // was written. If an exception came after logging, strstatus and errormsg are still
            // "". ReEnablePanels then restores the open panels for the page that is sent back.
            if (boolLogged)
                UpdateEmailLog(af_row_id, strstatus, errormsg);
            ReEnablePanels();
        }

        return boolSendEmail;
    }

    /// <summary>
    /// Reads the whole posted file into a byte array of ContentLength bytes. Returns null when no
    /// file was posted or when reading throws. The reader is not disposed, so the posted stream
    /// stays open for SaveAttachmentsinDocument, which rewinds and reads it again.
    /// </summary>
    private byte[] ConvertAttachmentToByte(FileUpload fileupload)
    {
        byte[] btAttachment = null;
        try
        {
            if (fileupload.HasFile)
            {
                BinaryReader objReader = new BinaryReader(fileupload.PostedFile.InputStream);
                btAttachment = objReader.ReadBytes(fileupload.PostedFile.ContentLength);
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : ConvertAttachementToByte :" + ex.Message);
        }
        return btAttachment;
    }

    protected void btnSend_Click(object sender, EventArgs e)
    {
        SendEmail();
    }

    /// <summary>
    /// Puts three line breaks and then the newest settings row's email_signature into the body,
    /// leaving blank lines above the signature. It replaces any body text and runs only on first
    /// load.
    /// </summary>
    private void LoadDefaultSignature(DataSet ds)
    {
        try
        {
            if (ds != null && ds.Tables.Count > 0 && ds.Tables["my_email_settings"] != null)
            {
                DataTable dt = ds.Tables["my_email_settings"];
                if (dt.Rows.Count > 0)
                {
                    string strsign = "\r\n\r\n\r\n" + dt.Rows[0]["email_signature"].ToString();
                    txtBody.Text = strsign;
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : LoadDefaultSignature :" + ex.Message);
        }
    }

    /// <summary>
    /// Prefills To and Related To from the linked record when PK, CnID and pgs_id are all present.
    /// It reads the email column (EF) and the first visible field (FF) of the row keyed by mkstr.
    /// For a master-detail page, FF holds a key into the master table, so the master's display
    /// attribute is looked up to get a readable name.
    /// </summary>
    private void LoadRelatedTo()
    {
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (Request.QueryString["PK"] != null && Request.QueryString["CnID"] != null && Request.QueryString["pgs_id"] != null)
            {
                string mkstr = "";

                // Picks the record key. When PageKeys has rows, MK is used if present and PK
                // otherwise; when PageKeys is empty, PK is used. For example, with PageKeys rows,
                // MK=m and PK=p, the query uses m.
                if (dsEmail.Tables["PageKeys"].Rows.Count>0 )
                {
                    if(Request.QueryString["MK"] != null)
                    {
                        mkstr = Request.QueryString["MK"].ToString();
                    }
                    else if (Request.QueryString["PK"] != null)
                    {
                        mkstr = Request.QueryString["PK"].ToString();
                    }
                }
                else
                {
                    mkstr = Request.QueryString["PK"].ToString();
                }

                string pgsid = Request.QueryString["pgs_id"].ToString();
                string emailfield = SafeIdentifier(Request.QueryString["CnID"].ToString());
                string tablename = GetTableName(pgsid);
                string firstfield = FirstFieldID(pgsid);
                string objname = GetObjectName(pgsid);

                // The email column and the table name come from SafeIdentifier and from the pages
                // metadata. The key has its single quotes doubled. EF and FF are aliases that the
                // code below reads by name.
                string strsql = "select " + emailfield + " as EF," + firstfield + " as FF from " + tablename + " where af_row_id = '" + mkstr.Replace("'", "''") + "'";
                DataTable dt = objHD.GetDataTable(strsql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (dsEmail != null)
                    {
                        DataRow dr = null;
                        // The first PageKeys row, when present, supplies master_obj and
                        // display_att for the master-table lookup.
                        if (dsEmail.Tables["PageKeys"] != null && dsEmail.Tables["PageKeys"].Rows.Count > 0)
                        {
                            dr = dsEmail.Tables["PageKeys"].Rows[0];
                        }
                        if (dr != null)
                        {
                            string firstfieldvalue = "";
                            string objid = dr["master_obj"].ToString();
                            string dispfield = dr["display_att"].ToString();
                            // Two steps. The first query finds the master object's table name. The
                            // second reads its display attribute for the master row whose
                            // af_row_id equals this record's FF value.
                            strsql = "select object_table from sy_obj where object_id = '" + objid.Replace("'", "''") + "'";
                            strsql = "select " + dispfield + " from " + objHD.GetColumnValue(strsql) + " where af_row_id='" + dt.Rows[0]["FF"].ToString().Replace("'", "''") + "'";
                            firstfieldvalue = objHD.GetColumnValue(strsql);
                            // Related To takes the form "object name : display value", the shape
                            // that UpdateRelatedTo later splits at the colon. hfTo keeps the
                            // address, and txtTo shows the name.
                            string strRelTo = objname + " : " + firstfieldvalue;
                            txtRelatedTo.Text = strRelTo;
                            hfTo.Value = dt.Rows[0]["EF"].ToString();
                            txtTo.Text = firstfieldvalue;
                            strToAddress = txtTo.Text + "<" + hfTo.Value + ">";
                        }
                        else
                        {
                            // Not a master-detail page: FF itself is the display value for both
                            // Related To and To.
                            string strRelTo = objname + " : " + dt.Rows[0]["FF"].ToString();
                            txtRelatedTo.Text = strRelTo;
                            hfTo.Value = dt.Rows[0]["EF"].ToString();
                            txtTo.Text = dt.Rows[0]["FF"].ToString();
                            strToAddress = txtTo.Text + "<" + hfTo.Value + ">";
                        }
                    }
                }
           
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : LoadRelatedTo :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
    }

    /// <summary>
    /// Returns the page table name for the page set through the sy_pgs, sy_pgs_mem and sy_pg join.
    /// A blank or whitespace id returns "" without querying, and any exception also gives "".
    /// </summary>
    private string GetTableName(string pgs_id)
    {
        string returnvalue = "";
        HDDatabase objHD = null;
        try
        {
            if (pgs_id.Trim() != "")
            {
                objHD = new HDDatabase();
                string strsql = "select C.page_table_name from sy_pgs A, sy_pgs_mem B , sy_pg C where A.af_row_id = B.pageset_id and B.page_id = C.page_id and A.pageset_id = '" + pgs_id.Replace("'", "''") + "'";
                returnvalue = objHD.GetColumnValue(strsql);
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : GetTableName :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnvalue;
    }

    /// <summary>
    /// Returns the control_id of a visible control on the page set's page. The query orders by
    /// control_seq ascending, so the lowest-sequence visible control comes first. Returns "" if the
    /// query throws.
    /// </summary>
    private string FirstFieldID(string pgs_id)
    {
        string returnvalue = "";
        HDDatabase objHD = new HDDatabase();
        try
        {
            string strsql = "select control_id from sy_pgs A, sy_pgs_mem B , sy_pg C,sy_pg_ctr D where A.af_row_id = B.pageset_id and B.page_id = C.page_id and C.af_row_id = D.page_id and D.control_visible =1 and A.pageset_id = '" + pgs_id.Replace("'", "''") + "'  order by control_seq asc";
            returnvalue = objHD.GetColumnValue(strsql);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : FirstFieldID :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnvalue;
    }

    /// <summary>
    /// Returns the object_name for the page set. LoadRelatedTo uses it as the label before the
    /// colon in Related To.
    /// </summary>
    private string GetObjectName(string pgs_id)
    {
        string returnvalue = "";
        HDDatabase objHD = new HDDatabase();
        try
        {
            string strsql = "select object_name from sy_obj A, sy_pgs B, sy_pgs_mem C where B.af_row_id = C.pageset_id and C.object_id = A.object_id and B.pageset_id = '" + pgs_id.Replace("'", "''") + "'";
            returnvalue = objHD.GetColumnValue(strsql);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : FirstFieldID :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnvalue;
    }

    /// <summary>
    /// Adds an sy_notes row linked to the record when the page set's object allows notes. The title
    /// is the subject with " [Email]" appended; for example, the subject "Quote" gives "Quote
    /// [Email]". The body comes from GetNotesText. Returns true when the insert reports at least
    /// one affected row, or when notes are turned off for the object.
    /// </summary>
    private bool CreateNotesRecord(string related_af_row_id, DataSet ds, string strBCC)
    {
        bool returnValue = false;
        ScreenReader sc;
        sc = new ScreenReader();
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (CanAddNotes(ds))
            {
                string title = txtSubject.Text + " [Email]";
                // Row 0 of Objects is the object the note is attached to. CanAddNotes has already
                // confirmed that this row exists.
                string relatedobjid = ds.Tables["Objects"].Rows[0]["af_row_id"].ToString();
                string notestxt = GetNotesText(strBCC);
                string strsql = "insert into [sy_notes] ([related_object_id],[related_af_row_id],[title],[notes],[af_row_id],[created_by],[created_at],[modified_at],[modified_by],[owner_id],[notes_date]) values ('" +
                    relatedobjid.Replace("'", "''") + "','" + related_af_row_id.Replace("'", "''") + "','" + title.Replace("'", "''") + "','" + notestxt.Replace("'", "''") + "','" +
                    sc.getHashKey() + "','" + Session["user_afrowid"].ToString() + "','" + DateTime.UtcNow + "','" + DateTime.UtcNow + "','" + Session["user_afrowid"].ToString() + "','" + Session["user_afrowid"].ToString() + "','" + DateTime.UtcNow + "');";
                int retvalue = objHD.ExecuteCmdObj(new SqlCommand(strsql));
                if (retvalue > 0)
                {
                    returnValue = true;
                }
            }
            else
            {
                // Notes are turned off for this object, which counts as success because nothing
                // needed to be written.
                returnValue = true;
            }

        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : CreateNotesRecord : " + ex.Message);
        }
        return returnValue;
    }

    /// <summary>
    /// Builds a plain-text summary with one line each for From, To in "name&lt;address&gt;" form,
    /// Related To, CC, BCC, the optional attachment and Subject. A blank line follows, then "Body :
    /// " and the body text. Each line ends with the platform newline from AppendLine.
    /// </summary>
    private string GetNotesText(string strBCC)
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            sb.AppendLine("From : " + txtFrom.Text);
            sb.AppendLine("To : " + txtTo.Text + "<" + hfTo.Value + ">");
            sb.AppendLine("Related To : " + txtRelatedTo.Text);
           
            sb.AppendLine("CC : " + txtCC.Text);
            sb.AppendLine("BCC : " + strBCC);

            if (validFile() && FileUpload1.HasFile)
            {
                string attachname = FileUpload1.FileName.ToString();
                // Only the part of the file name before its first dot is recorded. For example,
                // "report.v2.pdf" is shown as "report", and a name without a dot is kept whole.
                sb.AppendLine("Attachment : " + (attachname.IndexOf(".") > -1 ? attachname.Substring(0, attachname.IndexOf(".")) : attachname));
            }

            sb.AppendLine("Subject : " + txtSubject.Text);
            sb.AppendLine("");
            sb.AppendLine("Body : ");
            sb.AppendLine(txtBody.Text);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : GetNotesText :" + ex.Message);
        }
        return sb.ToString();
    }

    /// <summary>
    /// True only when the Objects table has a row whose associate_notes parses as true. A blank
    /// value gives false, and text Convert.ToBoolean rejects is logged and also gives false.
    /// </summary>
    private bool CanAddNotes(DataSet ds)
    {
        bool retvalue = false;
        try
        {
            if (ds != null && ds.Tables["Objects"] != null && ds.Tables["Objects"].Rows.Count > 0)
            {
                retvalue = (ds.Tables["Objects"].Rows[0]["associate_notes"].ToString().Trim() != "") ? Convert.ToBoolean(ds.Tables["Objects"].Rows[0]["associate_notes"].ToString().Trim()) : false;
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : CanAddNotes : " + ex.Message);
        }
        return retvalue;
    }

    /// <summary>
    /// Keeps a single sy_emails row per owner. If the owner has none, it inserts one with
    /// email_attempts 1 and status null. Otherwise it overwrites every field of the owner's row and
    /// raises the attempt count. Returns true when the insert or update affects at least one row;
    /// with no user_afrowid in the session it does nothing and returns false.
    /// </summary>
    private bool LogEmail(string strAttachName,string af_row_id,string strBCC)
    {
        bool returnValue = false;
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (Session["user_afrowid"] != null)
            {
                string strsql = "select * from sy_emails where owner_id = '" + Session["user_afrowid"].ToString() + "'";
                string strtoaddress = "";
                strtoaddress = txtTo.Text + "<" + hfTo.Value + ">";

                DataTable dt = objHD.GetDataTable(strsql);
                if (dt.Rows.Count == 0)
                {
                    // New row: start_time, end_time, created, modified and last-attempt times all
                    // use the current UTC time. status and last_error start as null until
                    // UpdateEmailLog fills them.
                    strsql = "insert into [sy_emails] ([from_address],[to_address],[additional_to],[related_to],[cc_address],[bcc_address],[subject],[body],[attachments],[start_time],[end_time],[status],[af_row_id],[created_by],[created_at],[modified_at],[modified_by],[owner_id],[last_error],[last_attempted_at],[email_attempts]) values ('" +
                             txtFrom.Text.Replace("'", "''") + "','" + strtoaddress.Replace("'", "''") + "','" + txtAdditionalTo.Text.Replace("'", "''") + "','" + txtRelatedTo.Text.Replace("'", "''") + "','" + txtCC.Text.Replace("'", "''") + "','" + strBCC.Replace("'", "''") + "','" + txtSubject.Text.Replace("'", "''") + "','" + txtBody.Text.Replace("'", "''") + "','" + strAttachName.Replace("'", "''") + "','" + DateTime.UtcNow + "','" + DateTime.UtcNow + "',null,'" + af_row_id + "','" + Session["user_afrowid"].ToString() + "','" + DateTime.UtcNow + "','" + DateTime.UtcNow + "','" + Session["user_afrowid"].ToString() + "','" + Session["user_afrowid"].ToString() + "',null,'" + DateTime.UtcNow + "',1)";
                    int retvalue = objHD.ExecuteCmdObj(new SqlCommand(strsql));
                    if (retvalue > 0)
                    {
                        returnValue = true;
                    }
                }
                else
                {
                    // The next attempt number is based on the stored count. For example, a stored
                    // "3" gives 4, and a blank value gives 1. Text that Convert.ToInt32 rejects
                    // throws, is logged, and no update happens.
                    int retryCount = (dt.Rows[0]["email_attempts"].ToString().Trim() != "") ? Convert.ToInt32(dt.Rows[0]["email_attempts"].ToString().Trim()) + 1 : 1;
                    // The update keeps the original af_row_id and created_at but resets status to
                    // null, so the row shows an attempt in progress until UpdateEmailLog runs.
                    strsql = "update sy_emails set from_address = '"+ txtFrom.Text.Replace("'", "''")+"', to_address = '"+ strtoaddress.Replace("'", "''")+"',additional_to='"+txtAdditionalTo.Text.Replace("'", "''")+"',related_to='"+txtRelatedTo.Text.Replace("'", "''")+"',cc_address='"+txtCC.Text.Replace("'", "''")+"',bcc_address='"+strBCC.Replace("'", "''")+"',subject='"+txtSubject.Text.Replace("'", "''")+"',body='"+txtBody.Text.Replace("'", "''")+"',attachments='"+strAttachName.Replace("'", "''")+"',start_time='"+DateTime.UtcNow+"',end_time='"+DateTime.UtcNow+"',status=null,[modified_at]='"+DateTime.UtcNow+"',[modified_by]='"+Session["user_afrowid"].ToString()+"',owner_id='"+Session["user_afrowid"].ToString()+"',last_attempted_at='"+DateTime.UtcNow+"',email_attempts="+retryCount+" where owner_id = '"+Session["user_afrowid"].ToString()+"'";
                    int retvalue = objHD.ExecuteCmdObj(new SqlCommand(strsql));
                    if(retvalue >0)
                    {
                        returnValue = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : LogEmail :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnValue;
    }

    /// <summary>
    /// Records the outcome in the owner's sy_emails row: the status text, the end time and the
    /// error text, which is "" on success. The WHERE clause matches by owner_id, the same key
    /// LogEmail uses to keep one row per owner.
    /// </summary>
    private bool UpdateEmailLog(string af_row_id, string strstatus, string errormsg)
    {
        bool retvalue = false;
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (Session["user_afrowid"] != null)
            {
                string strsql = "update sy_emails set status = '" + strstatus.Replace("'", "''") + "', end_time ='" + DateTime.UtcNow + "' ,last_error = '" + errormsg.Replace("'", "''") + "' where owner_id = '" + Session["user_afrowid"].ToString() + "'";
                int rowcount = objHD.ExecuteCmdObj(new SqlCommand(strsql));
                if(rowcount >0)
                {
                    retvalue = true;
                }
            }
        }
        catch(Exception ex)
        {
            LogWriter.WriteLog("Error : UpdateEmailLog :"+ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return retvalue;
    }

    private bool SaveAttachmentsinDocument(string related_af_row_id)
    {
        bool returnValue = false;
        HDDatabase objHD = new HDDatabase();
        ScreenReader sc;
        sc = new ScreenReader();

        try
        {
            if (validFile() && FileUpload1.HasFile)
            {
                int filelength = FileUpload1.PostedFile.ContentLength;
                string af_row_id = sc.getHashKey();
                byte[] imgbyte = new byte[filelength];
                // ConvertAttachmentToByte has already read the stream to its end. Rewinding a
                // seekable stream lets this read fetch the same bytes again.
                if (FileUpload1.PostedFile.InputStream.CanSeek)
                {
                    FileUpload1.PostedFile.InputStream.Position = 0;
                }
                FileUpload1.PostedFile.InputStream.Read(imgbyte, 0, filelength);
                // Inside the SQL literal, the doubled quotes store single quotes. The saved
                // download_url is therefore an anchor of the form <a
                // href='documents.aspx?file=ID'>name</a>, with the file name HTML-encoded and ID
                // the new document key.
                string strsql = "insert into [sy_documents] ([name],[description],[file_type],[file_size],[file_name],[download_url],[af_row_id],[created_by],[created_at],[modified_at],[modified_by],[fileContent],[owner_id],[related_af_row_id]) values ('" +
                    txtSubject.Text.Replace("'", "''") + "','Email Attachment','" + getMimeType(System.IO.Path.GetExtension(FileUpload1.PostedFile.FileName)).Replace("'", "''") + "'," + filelength + ",'" +
                    System.IO.Path.GetFileName(FileUpload1.PostedFile.FileName).Replace("'", "''") + "','<a href=''documents.aspx?file=" + af_row_id + "''>" + HttpUtility.HtmlEncode(Path.GetFileName(FileUpload1.PostedFile.FileName)).Replace("'", "''") + "</a>','" + af_row_id + "','" +
                    Session["user_afrowid"].ToString() + "','" + DateTime.UtcNow + "','" + DateTime.UtcNow + "','" + Session["user_afrowid"].ToString() + "',@pcont,'" + Session["user_afrowid"].ToString() + "','" + related_af_row_id.Replace("'", "''") + "')";
                SqlCommand cmd = new SqlCommand(strsql);
                // The content is passed as a VarBinary parameter sized to the file length, not
                // built into the SQL text.
                SqlParameter pmtr = new SqlParameter("@pcont", SqlDbType.VarBinary, filelength);
                // The stream is closed once its bytes are in imgbyte; the command below uses only
                // the array.
                FileUpload1.PostedFile.InputStream.Close();
                pmtr.Value = imgbyte;
                cmd.Parameters.Add(pmtr);
                objHD.ExecuteCmdObj(cmd);

            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : SaveAttachmentsinDocument : "+ ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnValue;
    }

    /// <summary>
    /// Rejects the posted file when its lower-cased extension contains .exe, .dll, .ocx or .bat.
    /// Because the check is a substring match, ".EXE" and ".exe2" are both rejected. Any other
    /// extension, including none, passes.
    /// </summary>
    private bool validFile()
    {
        string[] restrictedExtensions = { ".exe", ".dll", ".ocx", ".bat" };
        string fileName = System.IO.Path.GetExtension(FileUpload1.PostedFile.FileName).ToLower();  
       
        foreach (string restrictedExtension in restrictedExtensions)
        {
            if (fileName.IndexOf(restrictedExtension) > -1)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps a file extension to the MIME type stored with a document. The lookup ignores case and
    /// covers a long fixed list, and anything not listed becomes application/octet-stream.
    /// </summary>
    private string getMimeType(string fileExtension)
    {
        string strMimeType = "";
        // Lower-casing first means ".PDF" and ".pdf" reach the same case.
        switch (fileExtension.ToLower())
        {
            case ".3dm": strMimeType = "x-world/x-3dmf"; break;
            case ".3dmf": strMimeType = "x-world/x-3dmf"; break;
            case ".a": strMimeType = "application/octet-stream"; break;
            case ".aab": strMimeType = "application/x-authorware-bin"; break;
            case ".aam": strMimeType = "application/x-authorware-map"; break;
            case ".aas": strMimeType = "application/x-authorware-seg"; break;
            case ".abc": strMimeType = "text/vnd.abc"; break;
            case ".acgi": strMimeType = "text/html"; break;
            case ".afl": strMimeType = "video/animaflex"; break;
            case ".ai": strMimeType = "application/postscript"; break;
            case ".aif": strMimeType = "audio/aiff"; break;
            case ".aifc": strMimeType = "audio/aiff"; break;
            case ".aiff": strMimeType = "audio/aiff"; break;
            case ".aim": strMimeType = "application/x-aim"; break;
            case ".aip": strMimeType = "text/x-audiosoft-intra"; break;
            case ".ani": strMimeType = "application/x-navi-animation"; break;
            case ".aos": strMimeType = "application/x-nokia-9000-communicator-add-on-software"; break;
            case ".aps": strMimeType = "application/mime"; break;
            case ".arc": strMimeType = "application/octet-stream"; break;
            case ".arj": strMimeType = "application/arj"; break;
            case ".art": strMimeType = "image/x-jg"; break;
            case ".asf": strMimeType = "video/x-ms-asf"; break;
            case ".asm": strMimeType = "text/x-asm"; break;
            case ".asp": strMimeType = "text/asp"; break;
            case ".asx": strMimeType = "video/x-ms-asf"; break;
            case ".au": strMimeType = "audio/basic"; break;
            case ".avi": strMimeType = "video/avi"; break;
            case ".avs": strMimeType = "video/avs-video"; break;
            case ".bcpio": strMimeType = "application/x-bcpio"; break;
            case ".bin": strMimeType = "application/octet-stream"; break;
            case ".bm": strMimeType = "image/bmp"; break;
            case ".bmp": strMimeType = "image/bmp"; break;
            case ".boo": strMimeType = "application/book"; break;
            case ".book": strMimeType = "application/book"; break;
            case ".boz": strMimeType = "application/x-bzip2"; break;
            case ".bsh": strMimeType = "application/x-bsh"; break;
            case ".bz": strMimeType = "application/x-bzip"; break;
            case ".bz2": strMimeType = "application/x-bzip2"; break;
            case ".c": strMimeType = "text/plain"; break;
            case ".c++": strMimeType = "text/plain"; break;
            case ".cat": strMimeType = "application/vnd.ms-pki.seccat"; break;
            case ".cc": strMimeType = "text/plain"; break;
            case ".ccad": strMimeType = "application/clariscad"; break;
            case ".cco": strMimeType = "application/x-cocoa"; break;
            case ".cdf": strMimeType = "application/cdf"; break;
            case ".cer": strMimeType = "application/pkix-cert"; break;
            case ".cha": strMimeType = "application/x-chat"; break;
            case ".chat": strMimeType = "application/x-chat"; break;
            case ".class": strMimeType = "application/java"; break;
            case ".com": strMimeType = "application/octet-stream"; break;
            case ".conf": strMimeType = "text/plain"; break;
            case ".cpio": strMimeType = "application/x-cpio"; break;
            case ".cpp": strMimeType = "text/x-c"; break;
            case ".cpt": strMimeType = "application/x-cpt"; break;
            case ".crl": strMimeType = "application/pkcs-crl"; break;
            case ".crt": strMimeType = "application/pkix-cert"; break;
            case ".csh": strMimeType = "application/x-csh"; break;
            case ".css": strMimeType = "text/css"; break;
            case ".cxx": strMimeType = "text/plain"; break;
            case ".dcr": strMimeType = "application/x-director"; break;
            case ".deepv": strMimeType = "application/x-deepv"; break;
            case ".def": strMimeType = "text/plain"; break;
            case ".der": strMimeType = "application/x-x509-ca-cert"; break;
            case ".dif": strMimeType = "video/x-dv"; break;
            case ".dir": strMimeType = "application/x-director"; break;
            case ".dl": strMimeType = "video/dl"; break;
            case ".doc": strMimeType = "application/msword"; break;
            case ".dot": strMimeType = "application/msword"; break;
            case ".dp": strMimeType = "application/commonground"; break;
            case ".drw": strMimeType = "application/drafting"; break;
            case ".dump": strMimeType = "application/octet-stream"; break;
            case ".dv": strMimeType = "video/x-dv"; break;
            case ".dvi": strMimeType = "application/x-dvi"; break;
            case ".dwf": strMimeType = "model/vnd.dwf"; break;
            case ".dwg": strMimeType = "image/vnd.dwg"; break;
            case ".dxf": strMimeType = "image/vnd.dwg"; break;
            case ".dxr": strMimeType = "application/x-director"; break;
            case ".el": strMimeType = "text/x-script.elisp"; break;
            case ".elc": strMimeType = "application/x-elc"; break;
            case ".env": strMimeType = "application/x-envoy"; break;
            case ".eps": strMimeType = "application/postscript"; break;
            case ".es": strMimeType = "application/x-esrehber"; break;
            case ".etx": strMimeType = "text/x-setext"; break;
            case ".evy": strMimeType = "application/envoy"; break;
            case ".exe": strMimeType = "application/octet-stream"; break;
            case ".f": strMimeType = "text/plain"; break;
            case ".f77": strMimeType = "text/x-fortran"; break;
            case ".f90": strMimeType = "text/plain"; break;
            case ".fdf": strMimeType = "application/vnd.fdf"; break;
            case ".fif": strMimeType = "image/fif"; break;
            case ".fli": strMimeType = "video/fli"; break;
            case ".flo": strMimeType = "image/florian"; break;
            case ".flx": strMimeType = "text/vnd.fmi.flexstor"; break;
            case ".fmf": strMimeType = "video/x-atomic3d-feature"; break;
            case ".for": strMimeType = "text/x-fortran"; break;
            case ".fpx": strMimeType = "image/vnd.fpx"; break;
            case ".frl": strMimeType = "application/freeloader"; break;
            case ".funk": strMimeType = "audio/make"; break;
            case ".g": strMimeType = "text/plain"; break;
            case ".g3": strMimeType = "image/g3fax"; break;
            case ".gif": strMimeType = "image/gif"; break;
            case ".gl": strMimeType = "video/gl"; break;
            case ".gsd": strMimeType = "audio/x-gsm"; break;
            case ".gsm": strMimeType = "audio/x-gsm"; break;
            case ".gsp": strMimeType = "application/x-gsp"; break;
            case ".gss": strMimeType = "application/x-gss"; break;
            case ".gtar": strMimeType = "application/x-gtar"; break;
            case ".gz": strMimeType = "application/x-gzip"; break;
            case ".gzip": strMimeType = "application/x-gzip"; break;
            case ".h": strMimeType = "text/plain"; break;
            case ".hdf": strMimeType = "application/x-hdf"; break;
            case ".help": strMimeType = "application/x-helpfile"; break;
            case ".hgl": strMimeType = "application/vnd.hp-hpgl"; break;
            case ".hh": strMimeType = "text/plain"; break;
            case ".hlb": strMimeType = "text/x-script"; break;
            case ".hlp": strMimeType = "application/hlp"; break;
            case ".hpg": strMimeType = "application/vnd.hp-hpgl"; break;
            case ".hpgl": strMimeType = "application/vnd.hp-hpgl"; break;
            case ".hqx": strMimeType = "application/binhex"; break;
            case ".hta": strMimeType = "application/hta"; break;
            case ".htc": strMimeType = "text/x-component"; break;
            case ".htm": strMimeType = "text/html"; break;
            case ".html": strMimeType = "text/html"; break;
            case ".htmls": strMimeType = "text/html"; break;
            case ".htt": strMimeType = "text/webviewhtml"; break;
            case ".htx": strMimeType = "text/html"; break;
            case ".ice": strMimeType = "x-conference/x-cooltalk"; break;
            case ".ico": strMimeType = "image/x-icon"; break;
            case ".idc": strMimeType = "text/plain"; break;
            case ".ief": strMimeType = "image/ief"; break;
            case ".iefs": strMimeType = "image/ief"; break;
            case ".iges": strMimeType = "application/iges"; break;
            case ".igs": strMimeType = "application/iges"; break;
            case ".ima": strMimeType = "application/x-ima"; break;
            case ".imap": strMimeType = "application/x-httpd-imap"; break;
            case ".inf": strMimeType = "application/inf"; break;
            case ".ins": strMimeType = "application/x-internett-signup"; break;
            case ".ip": strMimeType = "application/x-ip2"; break;
            case ".isu": strMimeType = "video/x-isvideo"; break;
            case ".it": strMimeType = "audio/it"; break;
            case ".iv": strMimeType = "application/x-inventor"; break;
            case ".ivr": strMimeType = "i-world/i-vrml"; break;
            case ".ivy": strMimeType = "application/x-livescreen"; break;
            case ".jam": strMimeType = "audio/x-jam"; break;
            case ".jav": strMimeType = "text/plain"; break;
            case ".java": strMimeType = "text/plain"; break;
            case ".jcm": strMimeType = "application/x-java-commerce"; break;
            case ".jfif": strMimeType = "image/jpeg"; break;
            case ".jfif-tbnl": strMimeType = "image/jpeg"; break;
            case ".jpe": strMimeType = "image/jpeg"; break;
            case ".jpeg": strMimeType = "image/jpeg"; break;
            case ".jpg": strMimeType = "image/jpeg"; break;
            case ".jps": strMimeType = "image/x-jps"; break;
            case ".js": strMimeType = "application/x-javascript"; break;
            case ".jut": strMimeType = "image/jutvision"; break;
            case ".kar": strMimeType = "audio/midi"; break;
            case ".ksh": strMimeType = "application/x-ksh"; break;
            case ".la": strMimeType = "audio/nspaudio"; break;
            case ".lam": strMimeType = "audio/x-liveaudio"; break;
            case ".latex": strMimeType = "application/x-latex"; break;
            case ".lha": strMimeType = "application/octet-stream"; break;
            case ".lhx": strMimeType = "application/octet-stream"; break;
            case ".list": strMimeType = "text/plain"; break;
            case ".lma": strMimeType = "audio/nspaudio"; break;
            case ".log": strMimeType = "text/plain"; break;
            case ".lsp": strMimeType = "application/x-lisp"; break;
            case ".lst": strMimeType = "text/plain"; break;
            case ".lsx": strMimeType = "text/x-la-asf"; break;
            case ".ltx": strMimeType = "application/x-latex"; break;
            case ".lzh": strMimeType = "application/octet-stream"; break;
            case ".lzx": strMimeType = "application/octet-stream"; break;
            case ".m": strMimeType = "text/plain"; break;
            case ".m1v": strMimeType = "video/mpeg"; break;
            case ".m2a": strMimeType = "audio/mpeg"; break;
            case ".m2v": strMimeType = "video/mpeg"; break;
            case ".m3u": strMimeType = "audio/x-mpequrl"; break;
            case ".man": strMimeType = "application/x-troff-man"; break;
            case ".map": strMimeType = "application/x-navimap"; break;
            case ".mar": strMimeType = "text/plain"; break;
            case ".mbd": strMimeType = "application/mbedlet"; break;
            case ".mc$": strMimeType = "application/x-magic-cap-package-1.0"; break;
            case ".mcd": strMimeType = "application/mcad"; break;
            case ".mcf": strMimeType = "text/mcf"; break;
            case ".mcp": strMimeType = "application/netmc"; break;
            case ".me": strMimeType = "application/x-troff-me"; break;
            case ".mht": strMimeType = "message/rfc822"; break;
            case ".mhtml": strMimeType = "message/rfc822"; break;
            case ".mid": strMimeType = "audio/midi"; break;
            case ".midi": strMimeType = "audio/midi"; break;
            case ".mif": strMimeType = "application/x-mif"; break;
            case ".mime": strMimeType = "message/rfc822"; break;
            case ".mjf": strMimeType = "audio/x-vnd.audioexplosion.mjuicemediafile"; break;
            case ".mjpg": strMimeType = "video/x-motion-jpeg"; break;
            case ".mm": strMimeType = "application/base64"; break;
            case ".mme": strMimeType = "application/base64"; break;
            case ".mod": strMimeType = "audio/mod"; break;
            case ".moov": strMimeType = "video/quicktime"; break;
            case ".mov": strMimeType = "video/quicktime"; break;
            case ".movie": strMimeType = "video/x-sgi-movie"; break;
            case ".mp2": strMimeType = "audio/mpeg"; break;
            case ".mp3": strMimeType = "audio/mpeg"; break;
            case ".mpa": strMimeType = "audio/mpeg"; break;
            case ".mpc": strMimeType = "application/x-project"; break;
            case ".mpe": strMimeType = "video/mpeg"; break;
            case ".mpeg": strMimeType = "video/mpeg"; break;
            case ".mpg": strMimeType = "video/mpeg"; break;
            case ".mpga": strMimeType = "audio/mpeg"; break;
            case ".mpp": strMimeType = "application/vnd.ms-project"; break;
            case ".mpt": strMimeType = "application/vnd.ms-project"; break;
            case ".mpv": strMimeType = "application/vnd.ms-project"; break;
            case ".mpx": strMimeType = "application/vnd.ms-project"; break;
            case ".mrc": strMimeType = "application/marc"; break;
            case ".ms": strMimeType = "application/x-troff-ms"; break;
            case ".mv": strMimeType = "video/x-sgi-movie"; break;
            case ".my": strMimeType = "audio/make"; break;
            case ".mzz": strMimeType = "application/x-vnd.audioexplosion.mzz"; break;
            case ".nap": strMimeType = "image/naplps"; break;
            case ".naplps": strMimeType = "image/naplps"; break;
            case ".nc": strMimeType = "application/x-netcdf"; break;
            case ".ncm": strMimeType = "application/vnd.nokia.configuration-message"; break;
            case ".nif": strMimeType = "image/x-niff"; break;
            case ".niff": strMimeType = "image/x-niff"; break;
            case ".nix": strMimeType = "application/x-mix-transfer"; break;
            case ".nsc": strMimeType = "application/x-conference"; break;
            case ".nvd": strMimeType = "application/x-navidoc"; break;
            case ".o": strMimeType = "application/octet-stream"; break;
            case ".oda": strMimeType = "application/oda"; break;
            case ".omc": strMimeType = "application/x-omc"; break;
            case ".omcd": strMimeType = "application/x-omcdatamaker"; break;
            case ".omcr": strMimeType = "application/x-omcregerator"; break;
            case ".p": strMimeType = "text/x-pascal"; break;
            case ".p10": strMimeType = "application/pkcs10"; break;
            case ".p12": strMimeType = "application/pkcs-12"; break;
            case ".p7a": strMimeType = "application/x-pkcs7-signature"; break;
            case ".p7c": strMimeType = "application/pkcs7-mime"; break;
            case ".p7m": strMimeType = "application/pkcs7-mime"; break;
            case ".p7r": strMimeType = "application/x-pkcs7-certreqresp"; break;
            case ".p7s": strMimeType = "application/pkcs7-signature"; break;
            case ".part": strMimeType = "application/pro_eng"; break;
            case ".pas": strMimeType = "text/pascal"; break;
            case ".pbm": strMimeType = "image/x-portable-bitmap"; break;
            case ".pcl": strMimeType = "application/vnd.hp-pcl"; break;
            case ".pct": strMimeType = "image/x-pict"; break;
            case ".pcx": strMimeType = "image/x-pcx"; break;
            case ".pdb": strMimeType = "chemical/x-pdb"; break;
            case ".pdf": strMimeType = "application/pdf"; break;
            case ".pfunk": strMimeType = "audio/make"; break;
            case ".pgm": strMimeType = "image/x-portable-greymap"; break;
            case ".pic": strMimeType = "image/pict"; break;
            case ".pict": strMimeType = "image/pict"; break;
            case ".pkg": strMimeType = "application/x-newton-compatible-pkg"; break;
            case ".pko": strMimeType = "application/vnd.ms-pki.pko"; break;
            case ".pl": strMimeType = "text/plain"; break;
            case ".plx": strMimeType = "application/x-pixclscript"; break;
            case ".pm": strMimeType = "image/x-xpixmap"; break;
            case ".pm4": strMimeType = "application/x-pagemaker"; break;
            case ".pm5": strMimeType = "application/x-pagemaker"; break;
            case ".png": strMimeType = "image/png"; break;
            case ".pnm": strMimeType = "application/x-portable-anymap"; break;
            case ".pot": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".pov": strMimeType = "model/x-pov"; break;
            case ".ppa": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".ppm": strMimeType = "image/x-portable-pixmap"; break;
            case ".pps": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".ppt": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".ppz": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".pre": strMimeType = "application/x-freelance"; break;
            case ".prt": strMimeType = "application/pro_eng"; break;
            case ".ps": strMimeType = "application/postscript"; break;
            case ".psd": strMimeType = "application/octet-stream"; break;
            case ".pvu": strMimeType = "paleovu/x-pv"; break;
            case ".pwz": strMimeType = "application/vnd.ms-powerpoint"; break;
            case ".py": strMimeType = "text/x-script.phyton"; break;
            case ".pyc": strMimeType = "applicaiton/x-bytecode.python"; break;
            case ".qcp": strMimeType = "audio/vnd.qcelp"; break;
            case ".qd3": strMimeType = "x-world/x-3dmf"; break;
            case ".qd3d": strMimeType = "x-world/x-3dmf"; break;
            case ".qif": strMimeType = "image/x-quicktime"; break;
            case ".qt": strMimeType = "video/quicktime"; break;
            case ".qtc": strMimeType = "video/x-qtc"; break;
            case ".qti": strMimeType = "image/x-quicktime"; break;
            case ".qtif": strMimeType = "image/x-quicktime"; break;
            case ".ra": strMimeType = "audio/x-pn-realaudio"; break;
            case ".ram": strMimeType = "audio/x-pn-realaudio"; break;
            case ".ras": strMimeType = "application/x-cmu-raster"; break;
            case ".rast": strMimeType = "image/cmu-raster"; break;
            case ".rexx": strMimeType = "text/x-script.rexx"; break;
            case ".rf": strMimeType = "image/vnd.rn-realflash"; break;
            case ".rgb": strMimeType = "image/x-rgb"; break;
            case ".rm": strMimeType = "application/vnd.rn-realmedia"; break;
            case ".rmi": strMimeType = "audio/mid"; break;
            case ".rmm": strMimeType = "audio/x-pn-realaudio"; break;
            case ".rmp": strMimeType = "audio/x-pn-realaudio"; break;
            case ".rng": strMimeType = "application/ringing-tones"; break;
            case ".rnx": strMimeType = "application/vnd.rn-realplayer"; break;
            case ".roff": strMimeType = "application/x-troff"; break;
            case ".rp": strMimeType = "image/vnd.rn-realpix"; break;
            case ".rpm": strMimeType = "audio/x-pn-realaudio-plugin"; break;
            case ".rt": strMimeType = "text/richtext"; break;
            case ".rtf": strMimeType = "text/richtext"; break;
            case ".rtx": strMimeType = "text/richtext"; break;
            case ".rv": strMimeType = "video/vnd.rn-realvideo"; break;
            case ".s": strMimeType = "text/x-asm"; break;
            case ".s3m": strMimeType = "audio/s3m"; break;
            case ".saveme": strMimeType = "application/octet-stream"; break;
            case ".sbk": strMimeType = "application/x-tbook"; break;
            case ".scm": strMimeType = "application/x-lotusscreencam"; break;
            case ".sdml": strMimeType = "text/plain"; break;
            case ".sdp": strMimeType = "application/sdp"; break;
            case ".sdr": strMimeType = "application/sounder"; break;
            case ".sea": strMimeType = "application/sea"; break;
            case ".set": strMimeType = "application/set"; break;
            case ".sgm": strMimeType = "text/sgml"; break;
            case ".sgml": strMimeType = "text/sgml"; break;
            case ".sh": strMimeType = "application/x-sh"; break;
            case ".shar": strMimeType = "application/x-shar"; break;
            case ".shtml": strMimeType = "text/html"; break;
            case ".sid": strMimeType = "audio/x-psid"; break;
            case ".sit": strMimeType = "application/x-sit"; break;
            case ".skd": strMimeType = "application/x-koan"; break;
            case ".skm": strMimeType = "application/x-koan"; break;
            case ".skp": strMimeType = "application/x-koan"; break;
            case ".skt": strMimeType = "application/x-koan"; break;
            case ".sl": strMimeType = "application/x-seelogo"; break;
            case ".smi": strMimeType = "application/smil"; break;
            case ".smil": strMimeType = "application/smil"; break;
            case ".snd": strMimeType = "audio/basic"; break;
            case ".sol": strMimeType = "application/solids"; break;
            case ".spc": strMimeType = "text/x-speech"; break;
            case ".spl": strMimeType = "application/futuresplash"; break;
            case ".spr": strMimeType = "application/x-sprite"; break;
            case ".sprite": strMimeType = "application/x-sprite"; break;
            case ".src": strMimeType = "application/x-wais-source"; break;
            case ".ssi": strMimeType = "text/x-server-parsed-html"; break;
            case ".ssm": strMimeType = "application/streamingmedia"; break;
            case ".sst": strMimeType = "application/vnd.ms-pki.certstore"; break;
            case ".step": strMimeType = "application/step"; break;
            case ".stl": strMimeType = "application/sla"; break;
            case ".stp": strMimeType = "application/step"; break;
            case ".sv4cpio": strMimeType = "application/x-sv4cpio"; break;
            case ".sv4crc": strMimeType = "application/x-sv4crc"; break;
            case ".svf": strMimeType = "image/vnd.dwg"; break;
            case ".svr": strMimeType = "application/x-world"; break;
            case ".swf": strMimeType = "application/x-shockwave-flash"; break;
            case ".t": strMimeType = "application/x-troff"; break;
            case ".talk": strMimeType = "text/x-speech"; break;
            case ".tar": strMimeType = "application/x-tar"; break;
            case ".tbk": strMimeType = "application/toolbook"; break;
            case ".tcl": strMimeType = "application/x-tcl"; break;
            case ".tcsh": strMimeType = "text/x-script.tcsh"; break;
            case ".tex": strMimeType = "application/x-tex"; break;
            case ".texi": strMimeType = "application/x-texinfo"; break;
            case ".texinfo": strMimeType = "application/x-texinfo"; break;
            case ".text": strMimeType = "text/plain"; break;
            case ".tgz": strMimeType = "application/x-compressed"; break;
            case ".tif": strMimeType = "image/tiff"; break;
            case ".tiff": strMimeType = "image/tiff"; break;
            case ".tr": strMimeType = "application/x-troff"; break;
            case ".tsi": strMimeType = "audio/tsp-audio"; break;
            case ".tsp": strMimeType = "application/dsptype"; break;
            case ".tsv": strMimeType = "text/tab-separated-values"; break;
            case ".turbot": strMimeType = "image/florian"; break;
            case ".txt": strMimeType = "text/plain"; break;
            case ".uil": strMimeType = "text/x-uil"; break;
            case ".uni": strMimeType = "text/uri-list"; break;
            case ".unis": strMimeType = "text/uri-list"; break;
            case ".unv": strMimeType = "application/i-deas"; break;
            case ".uri": strMimeType = "text/uri-list"; break;
            case ".uris": strMimeType = "text/uri-list"; break;
            case ".ustar": strMimeType = "application/x-ustar"; break;
            case ".uu": strMimeType = "application/octet-stream"; break;
            case ".uue": strMimeType = "text/x-uuencode"; break;
            case ".vcd": strMimeType = "application/x-cdlink"; break;
            case ".vcs": strMimeType = "text/x-vcalendar"; break;
            case ".vda": strMimeType = "application/vda"; break;
            case ".vdo": strMimeType = "video/vdo"; break;
            case ".vew": strMimeType = "application/groupwise"; break;
            case ".viv": strMimeType = "video/vivo"; break;
            case ".vivo": strMimeType = "video/vivo"; break;
            case ".vmd": strMimeType = "application/vocaltec-media-desc"; break;
            case ".vmf": strMimeType = "application/vocaltec-media-file"; break;
            case ".voc": strMimeType = "audio/voc"; break;
            case ".vos": strMimeType = "video/vosaic"; break;
            case ".vox": strMimeType = "audio/voxware"; break;
            case ".vqe": strMimeType = "audio/x-twinvq-plugin"; break;
            case ".vqf": strMimeType = "audio/x-twinvq"; break;
            case ".vql": strMimeType = "audio/x-twinvq-plugin"; break;
            case ".vrml": strMimeType = "application/x-vrml"; break;
            case ".vrt": strMimeType = "x-world/x-vrt"; break;
            case ".vsd": strMimeType = "application/x-visio"; break;
            case ".vst": strMimeType = "application/x-visio"; break;
            case ".vsw": strMimeType = "application/x-visio"; break;
            case ".w60": strMimeType = "application/wordperfect6.0"; break;
            case ".w61": strMimeType = "application/wordperfect6.1"; break;
            case ".w6w": strMimeType = "application/msword"; break;
            case ".wav": strMimeType = "audio/wav"; break;
            case ".wb1": strMimeType = "application/x-qpro"; break;
            case ".wbmp": strMimeType = "image/vnd.wap.wbmp"; break;
            case ".web": strMimeType = "application/vnd.xara"; break;
            case ".wiz": strMimeType = "application/msword"; break;
            case ".wk1": strMimeType = "application/x-123"; break;
            case ".wmf": strMimeType = "windows/metafile"; break;
            case ".wml": strMimeType = "text/vnd.wap.wml"; break;
            case ".wmlc": strMimeType = "application/vnd.wap.wmlc"; break;
            case ".wmls": strMimeType = "text/vnd.wap.wmlscript"; break;
            case ".wmlsc": strMimeType = "application/vnd.wap.wmlscriptc"; break;
            case ".word": strMimeType = "application/msword"; break;
            case ".wp": strMimeType = "application/wordperfect"; break;
            case ".wp5": strMimeType = "application/wordperfect"; break;
            case ".wp6": strMimeType = "application/wordperfect"; break;
            case ".wpd": strMimeType = "application/wordperfect"; break;
            case ".wq1": strMimeType = "application/x-lotus"; break;
            case ".wri": strMimeType = "application/mswrite"; break;
            case ".wrl": strMimeType = "application/x-world"; break;
            case ".wrz": strMimeType = "x-world/x-vrml"; break;
            case ".wsc": strMimeType = "text/scriplet"; break;
            case ".wsrc": strMimeType = "application/x-wais-source"; break;
            case ".wtk": strMimeType = "application/x-wintalk"; break;
            case ".xbm": strMimeType = "image/x-xbitmap"; break;
            case ".xdr": strMimeType = "video/x-amt-demorun"; break;
            case ".xgz": strMimeType = "xgl/drawing"; break;
            case ".xif": strMimeType = "image/vnd.xiff"; break;
            case ".xl": strMimeType = "application/excel"; break;
            case ".xla": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlb": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlc": strMimeType = "application/vnd.ms-excel"; break;
            case ".xld": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlk": strMimeType = "application/vnd.ms-excel"; break;
            case ".xll": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlm": strMimeType = "application/vnd.ms-excel"; break;
            case ".xls": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlt": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlv": strMimeType = "application/vnd.ms-excel"; break;
            case ".xlw": strMimeType = "application/vnd.ms-excel"; break;
            case ".xm": strMimeType = "audio/xm"; break;
            case ".xml": strMimeType = "application/xml"; break;
            case ".xmz": strMimeType = "xgl/movie"; break;
            case ".xpix": strMimeType = "application/x-vnd.ls-xpix"; break;
            case ".xpm": strMimeType = "image/xpm"; break;
            case ".x-png": strMimeType = "image/png"; break;
            case ".xsr": strMimeType = "video/x-amt-showrun"; break;
            case ".xwd": strMimeType = "image/x-xwd"; break;
            case ".xyz": strMimeType = "chemical/x-pdb"; break;
            case ".z": strMimeType = "application/x-compressed"; break;
            case ".zip": strMimeType = "application/zip"; break;
            case ".zoo": strMimeType = "application/octet-stream"; break;
            case ".zsh": strMimeType = "text/x-script.zsh"; break;
            // An unlisted or empty extension is stored as a generic binary type.
            default: strMimeType = "application/octet-stream"; break;

        }

        return strMimeType;
    }

    protected void btnSendTop_Click1(object sender, EventArgs e)
    {
        SendEmail();
    }

    /// <summary>
    /// Hides the attachment, CC and BCC panels with an inline display:none on first load. Any
    /// exception is swallowed, so a missing panel does not stop the page from loading.
    /// </summary>
    private void HidePanels()
    {
        try
        {
            tblAttachments.Style.Add("display", "none");
            tblCC.Style.Add("display", "none");
            tblBCC.Style.Add("display", "none");
        }
        catch { }
    }

    /// <summary>
    /// Checks that the typed To text equals the display value (FF) of some row in the record table
    /// that has a non-null email column. On a match it puts that row's email (EF) into hfTo and
    /// returns true. Uses strEmailField from Page_Load and the master-detail row from
    /// GetMasterChildRecord. Errors are logged and give false.
    /// </summary>
    private bool ValidateEmailID(string firstfield, string tablename)
    {
        HDDatabase objHD = new HDDatabase();
        SecurityFilter objSec = new SecurityFilter();
        bool returnValue = false;

        try
        {
            DataRow drMasterRecord = GetMasterChildRecord();

            string strsql = "";
            if (drMasterRecord != null)
            {
                string mastertablename = objHD.GetColumnValue("select object_table from sy_obj where object_id = '" + drMasterRecord["master_obj"].ToString().Replace("'", "''") + "'");
                // Master-detail case: FF comes from a correlated subquery that reads the master
                // table's display attribute for the master row keyed by the child's first field.
                // This matches the name LoadRelatedTo shows in To.
                strsql = "select " + strEmailField + " as EF,  (select " + drMasterRecord["display_att"].ToString() + " from " + mastertablename + " where af_row_id =  A." + firstfield + ") as FF from " + tablename + " A where " + strEmailField + " is not null";
            }
            else
            {
                strsql = "select " + strEmailField + " as EF, " + firstfield + " as FF from " + tablename + " where " + strEmailField + " is not null";
            }
            // The query goes through SecurityFilter.applysecurity before it runs, so the rows
            // matched against come from the query as that filter returns it.
            strsql = objSec.applysecurity(strsql);
            DataTable dt = objHD.GetDataTable(strsql);
            if (dt != null && dt.Rows.Count > 0)
            {
                 
                string txt = "";
                if(txtTo.Text.Trim()=="")
                {
                    txt = string.Empty;                    
                }
                else
                {
                    txt = txtTo.Text.Trim();
                }

                // DataTable.Select expressions escape a single quote by doubling it. When several
                // rows share the display value, the first match supplies the address. A blank To
                // box searches for FF equal to "".
                DataRow[] dr = dt.Select("FF='" + txt.Replace("'", "''") + "'");
                if (dr.Length > 0)
                {
                    hfTo.Value = dr[0]["EF"].ToString();
                    returnValue = true;
                }

            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : ValidateEmailID : " + ex.Message);
        }
        finally
        {
            objHD = null;
            objSec = null;
        }
        return returnValue;
    }

    /// <summary>
    /// Cancel leaves the page by redirecting to the URL that Navigator.getURL derives from the
    /// current request URL.
    /// </summary>
    protected void btnCancel_Click(object sender, EventArgs e)
    {
        string strDestURL = Navigator.getURL(Request.Url.ToString());
        Response.Redirect(strDestURL);
    }

    /// <summary>
    /// Same redirect as btnCancel_Click, for the top cancel button.
    /// </summary>
    protected void btnCancelTop_Click(object sender, EventArgs e)
    {
        string strDestURL = Navigator.getURL(Request.Url.ToString());
        Response.Redirect(strDestURL);
    }

    /// <summary>
    /// The change handlers on To, Subject, Body, CC and BCC pair with the disabled attribute
    /// SendEmail puts on both Send buttons after a successful send.
    /// </summary>
    private void ReEnableButtons() // If Send is clicked once, it will not be possible to send the mail second time until anything is changed.
    {
        DynamicDisplayI objDyn = new DynamicDisplayI();
        try
        {
            objDyn.setAttribute(txtTo.Attributes, "onchange", "javascript:ReEnableSendButton();");
            objDyn.setAttribute(txtSubject.Attributes, "onchange", "javascript:ReEnableSendButton();");
            objDyn.setAttribute(txtBody.Attributes, "onchange", "javascript:ReEnableSendButton();");
            objDyn.setAttribute(txtCC.Attributes, "onchange", "javascript:ReEnableSendButton();");
            objDyn.setAttribute(txtBCC.Attributes, "onchange", "javascript:ReEnableSendButton();");
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : ReEnableButtons :" + ex.Message);
        }
        finally
        {
            objDyn = null;
        }
    }

    /// <summary>
    /// True only when the hidden field hfshowBCC, posted back with the form, holds "1". SendEmail
    /// uses this to decide whether the BCC box is sent at all.
    /// </summary>
    private bool CheckIfBCCExists()
    {
        DynamicDisplayI objdyn = new DynamicDisplayI();
        bool retvalue = false;
        try
        {
            if (hfshowBCC.Value.Trim() != "" && hfshowBCC.Value == "1")
            {
                retvalue = true;
            }
        }
        catch { }
        return retvalue;
    }

    /// <summary>
    /// Passes when no file was posted or the file is at most 4,096,000 bytes. Errors are logged and
    /// leave the result true.
    /// </summary>
    private bool ValidateAttachments()
    {
        bool retvalue = true;

        try
        {
            if (FileUpload1.HasFile && FileUpload1.PostedFile.FileName.Length>0)
            {
                int filelength = FileUpload1.PostedFile.ContentLength;
                // For example, a 4,100,000-byte file fails, while a file of exactly 4,096,000
                // bytes passes.
                if (filelength > 4096000) // about 4 MB
                {
                    retvalue = false;
                }
            }            
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : ValidateAttachments : " + ex.Message);
        }

        return retvalue;
    }
    /// <summary>
    /// Reopens the CC, BCC and attachment panels whose hidden fields hold "1", and switches the CC
    /// and BCC link text to their "Remove" form. SendEmail calls this from finally, so the panels
    /// the user opened stay open after the postback.
    /// </summary>
    private void ReEnablePanels()
    {
        if (hfshowCC.Value == "1")
        {
            tblCC.Style.Add("display", "block");
            lnkCC.Text = "Remove CC";
        }
        if (hfshowBCC.Value == "1")
        {
            tblBCC.Style.Add("display", "block");
            lnkBCC.Text = "Remove BCC";
        }
        if (hfshowAttach.Value == "1")
        {
            tblAttachments.Style.Add("display", "block");
        }
    }

    /// <summary>
    /// Replaces the part after the first colon in Related To with the current To text. For example,
    /// "Contacts : old" with To "new" becomes "Contacts : new". Text without a colon is left as it
    /// is, and any exception is swallowed.
    /// </summary>
    private void UpdateRelatedTo()
    {
        try
        {
            string strlabel = txtRelatedTo.Text;
            if (strlabel.Contains(":"))
            {
                string newlabel = strlabel.Substring(0, strlabel.IndexOf(":")).TrimEnd();
                txtRelatedTo.Text = newlabel + " : " + txtTo.Text;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the master-detail row for the page set's object, or null when pgs_id is missing or
    /// the lookup throws. LoadRelatedTo and ValidateEmailID read master_obj and display_att from
    /// it.
    /// </summary>
    private DataRow GetMasterChildRecord() //If master child, we need to display first column of master, (as the first field of child is masters lookup field)
    {
        DataRow returnvalue = null;
        HDDatabase objHD = new HDDatabase();
        try
        {
            if (Request.QueryString["pgs_id"] != null)
            {
                // Nested lookup: from the page set id to its member objects, then one sy_obj
                // af_row_id (top 1), then the sy_obj_mas_Detail rows for that object. The pgs_id
                // value has its single quotes doubled.
                string strsql = "select * from sy_obj_mas_Detail where object_id in (select top 1 af_row_id from sy_obj where object_id in (select object_id from sy_pgs A, sy_pgs_mem B where A.af_row_id = B.pageset_id and A.pageset_id = '"+Request.QueryString["pgs_id"].ToString().Replace("'", "''")+"'))";
                returnvalue = objHD.GetTableRow(strsql);
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : GetMasterChildRecord :" + ex.Message);
        }
        finally
        {
            objHD = null;
        }
        return returnvalue;
    }
    #endregion Send Email
}
