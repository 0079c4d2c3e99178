<%@ Page Language="C#" AutoEventWireup="true" Inherits="Lookup" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Look up</title>
    <script type="text/javascript">
        // Writes the picked value and text into the opener's fields named in the address.
        function pick(value, text) {
            var args = new URLSearchParams(window.location.search);
            window.opener.document.getElementById(args.get('hf')).value = value;
            window.opener.document.getElementById(args.get('txt')).value = text;
            window.close();
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Literal ID="litRows" runat="server" EnableViewState="false" />
    </form>
</body>
</html>
