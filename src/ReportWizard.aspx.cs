using System.Data;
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
    /// Starts empty on every request and postback.
    /// </summary>
    DataSet dsReport = new DataSet();

    string m_PageSetId = "ps_report";
    string m_PageKey = "";
    string m_Report_id = "";

    /// <summary>
    /// Every request creates a new page instance, so this dialog is built again with each request.
    /// </summary>
    PrintDialog printDialog1 = new PrintDialog();
}
