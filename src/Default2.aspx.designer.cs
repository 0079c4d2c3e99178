//------------------------------------------------------------------------------
// Control fields of the page's markup.
//------------------------------------------------------------------------------

public partial class Default2
{
    protected global::System.Web.UI.WebControls.TextBox txtFrom;

    protected global::System.Web.UI.WebControls.TextBox txtTo;

    protected global::System.Web.UI.WebControls.HiddenField hfTo;

    protected global::System.Web.UI.WebControls.Image imgsearch;

    protected global::System.Web.UI.WebControls.TextBox txtAdditionalTo;

    protected global::System.Web.UI.WebControls.TextBox txtRelatedTo;

    protected global::System.Web.UI.WebControls.TextBox txtCC;

    protected global::System.Web.UI.WebControls.TextBox txtBCC;

    protected global::System.Web.UI.WebControls.TextBox txtSubject;

    protected global::System.Web.UI.WebControls.TextBox txtBody;

    protected global::System.Web.UI.WebControls.HyperLink lnkCC;

    protected global::System.Web.UI.WebControls.HyperLink lnkBCC;

    protected global::System.Web.UI.WebControls.HyperLink lnkAttach;

    protected global::System.Web.UI.WebControls.FileUpload FileUpload1;

    protected global::System.Web.UI.WebControls.Label lblmessage;

    protected global::System.Web.UI.WebControls.HiddenField hfshowCC;

    protected global::System.Web.UI.WebControls.HiddenField hfshowBCC;

    protected global::System.Web.UI.WebControls.HiddenField hfshowAttach;

    protected global::System.Web.UI.WebControls.Button btnSend;

    protected global::System.Web.UI.WebControls.Button btnSendTop;

    protected global::System.Web.UI.WebControls.Button btnCancel;

    protected global::System.Web.UI.WebControls.Button btnCancelTop;

    protected global::System.Web.UI.HtmlControls.HtmlTable tblCC;

    protected global::System.Web.UI.HtmlControls.HtmlTable tblBCC;

    protected global::System.Web.UI.HtmlControls.HtmlTable tblAttachments;
}
