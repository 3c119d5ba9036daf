<%@ Page Language="C#" AutoEventWireup="true" Inherits="ChannelManagerPortal.BookTest" %>
<!DOCTYPE html>
<html>
<head><title>Book Test</title></head>
<body>
    <form id="form1" runat="server">
        <div>URL: <asp:TextBox ID="txtPostUrl" runat="server" Width="600px" /></div>
        <div><asp:TextBox ID="txtData" runat="server" TextMode="MultiLine" Rows="20" Columns="100" /></div>
        <div><asp:Button ID="btnPost" runat="server" Text="Post" OnClick="btnPost_Click" /></div>
    </form>
</body>
</html>
