<%@ Page Language="C#" Inherits="Example.ModulePage" %>
<html>
<head runat="server"><title>Module page</title></head>
<body>
<asp:PlaceHolder ID="disablePlaceholder" runat="server" />
<form runat="server">
<asp:Label ID="greeting" runat="server" Text="Patch status" />
<asp:Button ID="refresh" runat="server" Text="Refresh" ToolTip="Read the status again" />
</form>
</body>
</html>
