<%@ Page Language="C#" AutoEventWireup="true" Inherits="LoginPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>BrineFen</title>
</head>
<body>
    <form id="form1" runat="server">
        <div class="content">
            <h2>BrineFen</h2>
            <table>
                <tr><td>User id</td><td><asp:TextBox ID="txtUser" runat="server" /></td></tr>
                <tr><td>Password</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
                <tr><td></td><td><asp:Button ID="btnLogin" runat="server" Text="Log in" OnClick="btnLogin_Click" /></td></tr>
            </table>
            <asp:Label ID="lblMessage" runat="server" CssClass="mbErrorMessage" />
        </div>
    </form>
</body>
</html>
