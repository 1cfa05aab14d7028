public partial class General_TemplatePage
{
    protected System.Web.UI.WebControls.ContentPlaceHolder head;
    protected System.Web.UI.HtmlControls.HtmlHead Head1;
    protected Controls_UserStatusMenu UserStatusMenu1;
    protected Controls_UserMenu UserMenu1;
    protected System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
    protected System.Web.UI.WebControls.Label ctlSoftInfoLabel;
    protected System.Web.UI.WebControls.Label ctlNewVersionPopLabel;
    protected System.Web.UI.WebControls.Label ctlCopyrightLabel;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
}
