<%@ Page Language="C#" Inherits="User_Login" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>登录</title></head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="ctlUserNameTextBox" runat="server" />
        <asp:TextBox ID="ctlPasswordTextBox" runat="server" TextMode="Password" />
        <asp:Button ID="ctlLoginButton" runat="server" Text="登录" OnClick="ctlLoginButton_Click" />
        <asp:Label ID="ctlMessageLabel" runat="server" />
    </form>
</body>
</html>
