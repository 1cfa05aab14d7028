/// <summary>
/// User control that switches between the signed-in view (name label and sign-out button) and the
/// visitor view (HyperLink1 and HyperLink2).
/// </summary>
public class Controls_UserStatusMenu : System.Web.UI.UserControl
{
    /// <summary>
    /// ctlStatusLabel 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.Label ctlStatusLabel;
    
    /// <summary>
    /// ctlLogoutButton 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.LinkButton ctlLogoutButton;
    
    /// <summary>
    /// HyperLink1 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.HyperLink HyperLink1;
    
    /// <summary>
    /// HyperLink2 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.HyperLink HyperLink2;
    
    /// <summary>
    /// Profile 属性。
    /// </summary>
    protected new System.Web.Profile.DefaultProfile Profile {
        get {
            return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }
    
    /// <summary>
    /// ApplicationInstance 属性。
    /// </summary>
    protected new ASP.global_asax ApplicationInstance {
        get {
            return ((ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }

    private Alnedex.DNS.Web.UserSession us = new Alnedex.DNS.Web.UserSession();

    protected void Page_Load(object sender, System.EventArgs e)
    {
        // The session is read on every load, so each request shows the current sign-in state
        // rather than a cached one.
        us.ReadSession();
        if (us.State == Alnedex.Web.Controls.LoginState.Login)
        {
            // The name is HTML-encoded and padded with a non-breaking space on each side.
            ctlStatusLabel.Text = "&nbsp;用户:" + Server.HtmlEncode(us.UserName) + "&nbsp;";
            ctlLogoutButton.Visible = true;
            ctlStatusLabel.Visible = true;
            HyperLink1.Visible = false;
            HyperLink2.Visible = false;
        }
        else
        {
            // Any state other than Login counts as a visitor and shows the two links.
            ctlLogoutButton.Visible = false;
            ctlStatusLabel.Visible = false;
            HyperLink1.Visible = true;
            HyperLink2.Visible = true;
        }
    }

    protected void ctlLogoutButton_Click(object sender, System.EventArgs e)
    {
        // Sign out before redirecting, because Response.Redirect(url) ends the response and code
        // after it does not run.
        us.DoLogout();
        Response.Redirect("../User/Login.aspx");
    }
}
