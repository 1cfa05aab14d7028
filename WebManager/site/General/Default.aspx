<%@ Page Language="C#" MasterPageFile="~/General/TemplatePage.master" Title="DNS" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server"><p>General</p></asp:Content>
