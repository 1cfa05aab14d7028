/// <summary>
/// Shows or hides a user menu panel based on the current session's login state, and reveals a
/// manage link for administrators. Each load reads the session into a control-owned UserSession,
/// then sets visibility from its state.
/// </summary>
public class Controls_UserMenu : System.Web.UI.UserControl
{
    /// <summary>
    /// ctlManageHyperLink 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.HyperLink ctlManageHyperLink;
    
    /// <summary>
    /// Panel1 控件。
    /// </summary>
    /// <remarks>
    /// 自动生成的字段。
    /// 若要进行修改，请将字段声明从设计器文件移到代码隐藏文件。
    /// </remarks>
    protected global::System.Web.UI.WebControls.Panel Panel1;
    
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

    /// <summary>
    /// Created fresh with each control instance; its State is only meaningful after ReadSession has
    /// run.
    /// </summary>
    private Alnedex.DNS.Web.UserSession us = new Alnedex.DNS.Web.UserSession();

    protected void Page_Load(object sender, System.EventArgs e)
    {
        // Must run first, because both the State check and the admin check below rely on the
        // values it loads.
        us.ReadSession();
        if (us.State == Alnedex.Web.Controls.LoginState.Login)
        {
            Panel1.Visible = true;
            // The admin check runs only for logged-in users; this code sets the manage link
            // visible but never hides it.
            if (Alnedex.DNS.Web.SysHelper.IsAdmin(us))
            {
                ctlManageHyperLink.Visible = true;
            }
        }
        else
        {
            // Hiding the panel is the only change for users who are not logged in.
            Panel1.Visible = false;
        }
    }
}
