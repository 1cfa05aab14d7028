/*
 * Master page whose only work is a version label, filled on the first request: Page_Load calls
 * InitPage, which calls DrawPage, which then calls BindData. The label shows a new-version notice
 * or, in silver, the current version, depending on the Configure values.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Alnedex.Web;
using Alnedex.DNS.Web;

public class Manage_MasterPage : System.Web.UI.MasterPage, ISmPage
{
    protected ContentPlaceHolder head;
    protected Controls_UserStatusMenu UserStatusMenu1;
    protected Controls_UserMenu UserMenu1;
    protected Label ctlNewVersionPopLabel;
    protected ContentPlaceHolder ContentPlaceHolder1;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        InitPage();
    }

    protected System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return (System.Web.Profile.DefaultProfile)this.Context.Profile;
        }
    }
    protected ASP.global_asax ApplicationInstance
    {
        get
        {
            return (ASP.global_asax)this.Context.ApplicationInstance;
        }
    }


    public void BindData()
    {

    }

    public void DrawPage()
    {
        // The versions are compared only once update info has initialized; otherwise, as when the
        // two match, the current version is shown.
        if (Configure.UpdateInfoInitOK && Configure.CurrentVersion != Configure.WebManagerVersion)
        {
            ctlNewVersionPopLabel.Text = "有新版本(" + Configure.WebManagerVersion + ")";
        }
        else
        {
            // Only this branch sets a color; the notice keeps the label's default color.
            ctlNewVersionPopLabel.ForeColor = System.Drawing.Color.Silver;
            ctlNewVersionPopLabel.Text = "版本：" + Configure.CurrentVersion;
        }
        BindData();
    }

    public void InitPage()
    {
        // Postbacks skip DrawPage, so the label is not redrawn then.
        if (!IsPostBack)
        {
            DrawPage();
        }
    }
}
