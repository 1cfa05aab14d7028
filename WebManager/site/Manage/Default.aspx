<%@ Page Language="C#" MasterPageFile="~/Manage/Manage.master" Title="DNS" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server"><p>Manage</p></asp:Content>
