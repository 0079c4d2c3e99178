/*
 * Checks the entered user id and password against sy_usr. On a match it fills the session keys
 * other pages read (userid, user_afrowid, roleid, Theme), sets the forms-authentication cookie and
 * moves to Default2.aspx; any exception is logged and shown as a message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;

public partial class LoginPage : System.Web.UI.Page
{
    protected void btnLogin_Click(object sender, EventArgs e)
    {
        try
        {
            SqlCommand cmd = new SqlCommand("select af_row_id, user_id, role_id, theme from sy_usr where user_id = @user and password = @password");
            cmd.Parameters.AddWithValue("@user", txtUser.Text.Trim());
            cmd.Parameters.AddWithValue("@password", txtPassword.Text);
            DataTable dt = new HDDatabase().GetDataTable(cmd);
            // A blank user id is refused even when a row matched.
            if (txtUser.Text.Trim() == "" || dt.Rows.Count == 0)
            {
                lblMessage.Text = "Invalid user id or password";
                return;
            }
            Session["userid"] = dt.Rows[0]["user_id"].ToString();
            Session["user_afrowid"] = dt.Rows[0]["af_row_id"].ToString();
            Session["roleid"] = dt.Rows[0]["role_id"].ToString();
            Session["Theme"] = dt.Rows[0]["theme"].ToString();
            FormsAuthentication.SetAuthCookie(Session["userid"].ToString(), false);
            // false lets the page finish its life cycle instead of ending the response at the
            // redirect.
            Response.Redirect("Default2.aspx", false);
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : btnLogin_Click : " + ex.Message);
            lblMessage.Text = "Login failed: " + Server.HtmlEncode(ex.Message);
        }
    }
}
