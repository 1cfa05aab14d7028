public partial class Templates_v1masterpage
{
    protected System.Web.UI.WebControls.ContentPlaceHolder head;
    protected System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
    protected System.Web.UI.WebControls.Label ctlSoftInfoLabel;
    protected System.Web.UI.WebControls.Label ctlNewVersionPopLabel;
    protected System.Web.UI.WebControls.Label ctlCopyrightLabel;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
}
