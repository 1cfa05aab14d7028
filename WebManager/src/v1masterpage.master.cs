/*
 * Master page that fills its footer labels on the first request, in the same order as the general
 * template. The session is read before InitPage runs. BindData is empty here, so no admin check
 * happens.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.SqlClient;

using Alnedex.DNS.Web;
using System.Drawing;

public partial class Templates_v1masterpage : System.Web.UI.MasterPage, Alnedex.Web.ISmPage
{
    UserSession us = new UserSession();
    protected void Page_Load(object sender, EventArgs e)
    {
        this.us.ReadSession();
        this.InitPage();
    }

    public void BindData()
    {

    }
    /// <summary>
    /// Unlike the general template, a version mismatch turns the label red. The normal case keeps
    /// the label's default colour.
    /// </summary>
    public void DrawPage()
    {
        if (Configure.UpdateInfoInitOK && Configure.CurrentVersion != Configure.WebManagerVersion) { this.ctlNewVersionPopLabel.ForeColor = Color.Red; this.ctlNewVersionPopLabel.Text = "有新版本 " + Configure.WebManagerVersion + "; 当前版本 " + Configure.CurrentVersion; }
        else this.ctlNewVersionPopLabel.Text = "版本 " + Configure.CurrentVersion;
        this.ctlCopyrightLabel.Text = "示例网络 <a href=\"http://www.example-vendor.example/?come=web_dnsmanager_template_index\" target=\"_blank\">EXAMPLE-VENDOR.EXAMPLE</a>";
        this.ctlSoftInfoLabel.Text = Alnedex.DNS.ControlCore.License.SoftName + " " + Alnedex.DNS.ControlCore.License.VersionName;

        // BindData is empty, so this call has no effect.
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
