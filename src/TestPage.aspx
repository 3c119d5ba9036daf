<%@ Page Language="C#" AutoEventWireup="true" Inherits="ChannelManagerPortal.TestPage" %>
<!DOCTYPE html>
<html>
<head><title>Test Page</title></head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager runat="server" />
        <div>
            Inventory: <asp:DropDownList ID="ddlHCode" runat="server" />
            <asp:CheckBox ID="chkFullInv" runat="server" Text="Full" />
            <asp:Button ID="btnPartialInvPost" runat="server" Text="Post Inventory" OnClick="btnPartialInvPost_Click" />
        </div>
        <div>
            Rates: <asp:DropDownList ID="ddlHCodeRate" runat="server" />
            <asp:CheckBox ID="chkFullRate" runat="server" Text="Full" />
            <asp:Button ID="btnRateMsg" runat="server" Text="Post Rates" OnClick="btnRateMsg_Click" />
        </div>
    </form>
</body>
</html>
