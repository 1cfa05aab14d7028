<%@ Control Language="C#" Inherits="Controls_UserMenu" %>
<asp:Panel ID="Panel1" runat="server">
    <asp:HyperLink ID="ctlManageHyperLink" runat="server" NavigateUrl="~/Manage/Default.aspx" Text="管理" Visible="false" />
</asp:Panel>
