using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.SqlClient;

using Alnedex.DNS.Web;
using System.Drawing;

public partial class General_TemplatePage : System.Web.UI.MasterPage, Alnedex.Web.ISmPage
{
    UserSession us = new UserSession();
    protected void Page_Load(object sender, EventArgs e)
    {
        // The session must be read first, because BindData checks us.State.
        this.us.ReadSession();
        this.InitPage();
    }

    public void BindData()
    {
        // SysHelper.IsAdmin runs inside this LogicControl scope, and only when the user is logged
        // in.
        using (new LogicControl())
        {
            if (this.us.State == Alnedex.Web.Controls.LoginState.Login)
            {
                SysHelper.IsAdmin(this.us);
            }
        }
    }
    public void DrawPage()
    {
        // A new-version notice appears only if update info loaded and the versions differ;
        // otherwise the label turns white and shows only the current version.
        if (Configure.UpdateInfoInitOK && Configure.CurrentVersion != Configure.WebManagerVersion) this.ctlNewVersionPopLabel.Text = "有新版本 " + Configure.WebManagerVersion + "; 当前版本 " + Configure.CurrentVersion;
        else { this.ctlNewVersionPopLabel.ForeColor = Color.White;this.ctlNewVersionPopLabel.Text = "版本 " + Configure.CurrentVersion; }
        // The Label renders this text as raw markup, so the anchor tag becomes a live link.
        this.ctlCopyrightLabel.Text = "示例网络 <a href=\"http://www.example-vendor.example/?come=web_dnsmanager_template_index\" target=\"_blank\">EXAMPLE-VENDOR.EXAMPLE</a>";
        this.ctlSoftInfoLabel.Text = Alnedex.DNS.ControlCore.License.SoftName + " " + Alnedex.DNS.ControlCore.License.VersionName;
        this.BindData();
    }

    public void InitPage()
    {
        if (!IsPostBack)
        {
            this.DrawPage();
        }
    }
}
