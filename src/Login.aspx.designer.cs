//------------------------------------------------------------------------------
// Control fields of the page's markup.
//------------------------------------------------------------------------------

public partial class LoginPage
{
    protected global::System.Web.UI.WebControls.TextBox txtUser;

    protected global::System.Web.UI.WebControls.TextBox txtPassword;

    protected global::System.Web.UI.WebControls.Button btnLogin;

    protected global::System.Web.UI.WebControls.Label lblMessage;
}
