<%@ Control Language="C#" Inherits="Controls_UserStatusMenu" %>
<asp:Label ID="ctlStatusLabel" runat="server" />
<asp:LinkButton ID="ctlLogoutButton" runat="server" Text="退出" OnClick="ctlLogoutButton_Click" />
<asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="~/User/Login.aspx" Text="登录" />
<asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="~/General/Default.aspx" Text="首页" />
