<%@ Application Language="C#" Inherits="WebManagerApplication" %>
