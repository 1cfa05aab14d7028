<%@ Page Language="C#" MasterPageFile="~/Templates/v1masterpage.master" Title="DNS" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server"><p>v1</p></asp:Content>
