<%@ Page Language="C#" MasterPageFile="~/Site.master" AutoEventWireup="true" Inherits="ReportWizard" ClientIDMode="Static" %>
<%@ Register Assembly="Microsoft.Reporting.WebForms" Namespace="Microsoft.Reporting.WebForms" TagPrefix="rsweb" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder3" runat="server">
    <script type="text/javascript" src="Scripts/report.js"></script>
    <asp:Label ID="lblMessage" runat="server" />
    <asp:Label ID="lblFieldsMsg1" runat="server" CssClass="mbErrorMessage" />
    <asp:HiddenField ID="hfFilterTable" runat="server" />
    <asp:HiddenField ID="hiddenGroupCnt" runat="server" Value="1" />
    <asp:HiddenField ID="hiddenTmp" runat="server" />
    <asp:Wizard ID="wz_Report" runat="server" ActiveStepIndex="0" DisplayCancelButton="true" OnCancelButtonClick="wz_Report_CancelButtonClick">
        <HeaderTemplate>
            <h3><asp:Label ID="Label3" runat="server" Text="Report wizard" /></h3>
        </HeaderTemplate>
        <StartNavigationTemplate>
            <asp:Button ID="StartNextButton" runat="server" CommandName="MoveNext" Text="Next" />
            <asp:ImageButton ID="btnSaveRep_start" runat="server" ImageUrl="~/Images/save.gif" AlternateText="Save" ToolTip="Save" OnClick="btnSaveRep_start_Click" /> Save
            <asp:Button ID="CancelButton" runat="server" CommandName="Cancel" Text="Cancel" />
        </StartNavigationTemplate>
        <StepNavigationTemplate>
            <asp:Button ID="StepPreviousButton" runat="server" CommandName="MovePrevious" Text="Previous" />
            <asp:Button ID="StepNextButton" runat="server" CommandName="MoveNext" Text="Next" />
            <asp:ImageButton ID="btnSaveRep_step" runat="server" ImageUrl="~/Images/save.gif" AlternateText="Save" ToolTip="Save" OnClick="btnSaveRep_step_Click" /> Save
            <asp:Button ID="CancelButton" runat="server" CommandName="Cancel" Text="Cancel" />
        </StepNavigationTemplate>
        <WizardSteps>
            <asp:WizardStep ID="stepSource" runat="server" Title="Source">
                <table>
                    <tr><td>Report name</td><td><asp:TextBox ID="txtReportName" runat="server" Width="300" /></td></tr>
                    <tr><td>Object</td><td><asp:DropDownList ID="cmbObjects" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cmbObjects_SelectedIndexChanged" /></td></tr>
                </table>
            </asp:WizardStep>
            <asp:WizardStep ID="stepFields" runat="server" Title="Fields">
                <table>
                    <tr>
                        <td><asp:ListBox ID="lstFields" runat="server" SelectionMode="Multiple" Rows="8" Width="180" /></td>
                        <td>
                            <asp:Button ID="btnAddField" runat="server" Text="Add &gt;" OnClick="btnAddField_Click" /><br />
                            <asp:Button ID="btnRemoveField" runat="server" Text="&lt; Remove" OnClick="btnRemoveField_Click" />
                        </td>
                        <td><asp:ListBox ID="lstSelectedFields1" runat="server" SelectionMode="Multiple" Rows="8" Width="180" /></td>
                    </tr>
                </table>
            </asp:WizardStep>
            <asp:WizardStep ID="stepGrouping" runat="server" Title="Grouping">
                Group by<br />
                <asp:DropDownList ID="ddlGroup1" runat="server" /><br />
                <asp:DropDownList ID="ddlGroup2" runat="server" /><br />
                <asp:DropDownList ID="ddlGroup3" runat="server" /><br />
                <asp:Button ID="btnAddGrouping" runat="server" Text="+" OnClick="btnAddGrouping_click" />
                <asp:Label ID="lblAddGrouping" runat="server" Text="Add grouping" />
                <asp:Label ID="lblGroupMsg" runat="server" CssClass="mbErrorMessage" />
            </asp:WizardStep>
            <asp:WizardStep ID="stepFilters" runat="server" Title="Filters">
                <asp:DropDownList ID="cmdColumn_Name" runat="server" />
                <asp:DropDownList ID="cmbCondition" runat="server" />
                <asp:TextBox ID="txtValue" runat="server" />
                <input type="button" value="Add" onclick="AddFilter();" />
                <div id="filterList"></div>
                Grouping (such as 1 and (2 or 3)) <asp:TextBox ID="txtFilterGrouping" runat="server" />
                <asp:Label ID="lblSrcFilMsg" runat="server" CssClass="mbErrorMessage" />
            </asp:WizardStep>
            <asp:WizardStep ID="stepOwner" runat="server" Title="Owner">
                Owner <asp:TextBox ID="txt_owner_id" runat="server" />
                <asp:Image ID="imgsearch" runat="server" ImageUrl="~/Images/search.gif" AlternateText="Look up" Width="16" Height="16"
                    onclick="window.open('Lookup.aspx?bind=92&amp;hf=owner_id&amp;txt=txt_owner_id', 'lookup', 'width=500,height=400,scrollbars=yes');" />
                <asp:HiddenField ID="owner_id" runat="server" />
            </asp:WizardStep>
            <asp:WizardStep ID="stepSave" runat="server" Title="Save">
                <asp:Menu ID="mnuOptions" runat="server" Orientation="Horizontal" OnMenuItemClick="mnuOptions_MenuItemClick" StaticMenuItemStyle-HorizontalPadding="8">
                    <Items>
                        <asp:MenuItem Text="Save" Value="Save" />
                        <asp:MenuItem Text="Save As" Value="SaveAs" />
                        <asp:MenuItem Text="Save &amp; Preview" Value="Preview" />
                        <asp:MenuItem Text="Save &amp; Print" Value="Print" />
                        <asp:MenuItem Text="Save &amp; Export" Value="Export" />
                        <asp:MenuItem Text="Save &amp; Email" Value="Email" />
                        <asp:MenuItem Text="Save &amp; Close" Value="Close" />
                    </Items>
                </asp:Menu>
            </asp:WizardStep>
            <asp:WizardStep ID="stepReport" runat="server" Title="Report">
                <asp:Button ID="btnPreview" runat="server" Text="Preview" OnClick="btnPreview_Click" />
                <asp:ImageButton ID="btnExport" runat="server" ImageUrl="~/Images/export.gif" AlternateText="Export" ToolTip="Export to Excel" OnClick="btnExport_Click" /> Export to Excel
                <asp:DropDownList ID="ddlExport" runat="server">
                    <asp:ListItem Text="Excel" Value="XLS" />
                    <asp:ListItem Text="Word" Value="DOC" />
                </asp:DropDownList>
                <asp:LinkButton ID="lnkExport" runat="server" Text="Export" OnClick="lnkExport_Click" />
                <asp:Menu ID="mnuExportoptions" runat="server" Orientation="Horizontal" OnMenuItemClick="mnuExportoptions_MenuItemClick" StaticMenuItemStyle-HorizontalPadding="8">
                    <Items>
                        <asp:MenuItem Text="Excel" Value="XLS" />
                        <asp:MenuItem Text="Word" Value="DOC" />
                    </Items>
                </asp:Menu>
                <rsweb:ReportViewer ID="ReportViewer1" runat="server" />
            </asp:WizardStep>
        </WizardSteps>
    </asp:Wizard>
</asp:Content>
