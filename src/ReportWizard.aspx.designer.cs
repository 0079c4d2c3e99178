//------------------------------------------------------------------------------
// Control fields of the page's markup.
//------------------------------------------------------------------------------

public partial class ReportWizard
{
    protected global::System.Web.UI.WebControls.Label lblMessage;

    protected global::System.Web.UI.WebControls.Label lblFieldsMsg1;

    protected global::System.Web.UI.WebControls.HiddenField hfFilterTable;

    protected global::System.Web.UI.WebControls.HiddenField hiddenGroupCnt;

    protected global::System.Web.UI.WebControls.HiddenField hiddenTmp;

    protected global::System.Web.UI.WebControls.Wizard wz_Report;

    protected global::System.Web.UI.WebControls.TextBox txtReportName;

    protected global::System.Web.UI.WebControls.DropDownList cmbObjects;

    protected global::System.Web.UI.WebControls.ListBox lstFields;

    protected global::System.Web.UI.WebControls.ListBox lstSelectedFields1;

    protected global::System.Web.UI.WebControls.DropDownList ddlGroup1;

    protected global::System.Web.UI.WebControls.DropDownList ddlGroup2;

    protected global::System.Web.UI.WebControls.DropDownList ddlGroup3;

    protected global::System.Web.UI.WebControls.Button btnAddGrouping;

    protected global::System.Web.UI.WebControls.Label lblAddGrouping;

    protected global::System.Web.UI.WebControls.Label lblGroupMsg;

    protected global::System.Web.UI.WebControls.DropDownList cmdColumn_Name;

    protected global::System.Web.UI.WebControls.DropDownList cmbCondition;

    protected global::System.Web.UI.WebControls.TextBox txtValue;

    protected global::System.Web.UI.WebControls.TextBox txtFilterGrouping;

    protected global::System.Web.UI.WebControls.Label lblSrcFilMsg;

    protected global::System.Web.UI.WebControls.TextBox txt_owner_id;

    protected global::System.Web.UI.WebControls.HiddenField owner_id;

    protected global::System.Web.UI.WebControls.Image imgsearch;

    protected global::System.Web.UI.WebControls.Menu mnuOptions;

    protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer1;

    protected global::System.Web.UI.WebControls.DropDownList ddlExport;

    protected global::System.Web.UI.WebControls.LinkButton lnkExport;

    protected global::System.Web.UI.WebControls.Menu mnuExportoptions;

    protected global::System.Web.UI.WebControls.ImageButton btnExport;

    protected global::System.Web.UI.WebControls.Button btnPreview;
}
