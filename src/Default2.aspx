<%@ Page Language="C#" MasterPageFile="~/Site.master" AutoEventWireup="true" Inherits="Default2" ClientIDMode="Static" ValidateRequest="false" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder3" runat="server">
    <script type="text/javascript" src="Scripts/email.js"></script>
    <asp:Label ID="lblmessage" runat="server" />
    <p>
        <asp:Button ID="btnSendTop" runat="server" Text="Send" OnClick="btnSendTop_Click" />
        <asp:Button ID="btnCancelTop" runat="server" Text="Cancel" OnClick="btnCancelTop_Click" />
    </p>
    <table>
        <tr><td>From</td><td><asp:TextBox ID="txtFrom" runat="server" Width="400" /></td></tr>
        <tr>
            <td>To</td>
            <td>
                <asp:TextBox ID="txtTo" runat="server" Width="400" />
                <asp:Image ID="imgsearch" runat="server" ImageUrl="~/Images/search.gif" AlternateText="Look up" Width="16" Height="16" />
                <asp:HiddenField ID="hfTo" runat="server" />
                <asp:HyperLink ID="lnkCC" runat="server" NavigateUrl="#" Text="CC" />
                <asp:HyperLink ID="lnkBCC" runat="server" NavigateUrl="#" Text="BCC" Visible="false" />
                <asp:HyperLink ID="lnkAttach" runat="server" NavigateUrl="#" Text="Attach a file" />
            </td>
        </tr>
        <tr><td>Additional To</td><td><asp:TextBox ID="txtAdditionalTo" runat="server" Width="400" /></td></tr>
        <tr><td>Related To</td><td><asp:TextBox ID="txtRelatedTo" runat="server" Width="400" /></td></tr>
    </table>
    <table id="tblCC" runat="server">
        <tr><td>CC</td><td><asp:TextBox ID="txtCC" runat="server" Width="400" /></td></tr>
    </table>
    <table id="tblBCC" runat="server">
        <tr><td>BCC</td><td><asp:TextBox ID="txtBCC" runat="server" Width="400" /></td></tr>
    </table>
    <table id="tblAttachments" runat="server">
        <tr><td>Attachment</td><td><asp:FileUpload ID="FileUpload1" runat="server" /></td></tr>
    </table>
    <table>
        <tr><td>Subject</td><td><asp:TextBox ID="txtSubject" runat="server" Width="400" /></td></tr>
        <tr><td>Body</td><td><asp:TextBox ID="txtBody" runat="server" TextMode="MultiLine" Rows="12" Columns="70" /></td></tr>
    </table>
    <asp:HiddenField ID="hfshowCC" runat="server" />
    <asp:HiddenField ID="hfshowBCC" runat="server" />
    <asp:HiddenField ID="hfshowAttach" runat="server" />
    <p>
        <asp:Button ID="btnSend" runat="server" Text="Send" OnClick="btnSend_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </p>
</asp:Content>
